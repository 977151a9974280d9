/*
 * Shows an HTML help manual stored in a zip archive beside the application inside a WPF page.
 * Loading reads the archive's toc.hhc into the tree, and each topic is rebuilt from the archive
 * before the WebBrowser control renders it from a string: the stylesheet is inlined and images
 * under images/ become base64 data URIs. Links clicked in the page are intercepted and routed back
 * through Navigate, while external links are handed to Process.Start. Full-text search loads its
 * index, file list, titles and stemming tables from the archive on first use. Two 250 ms timers
 * debounce typing and hit selection. Back and forward walk a list with a cursor that Navigate
 * extends unless navigatingHistory is set.
 */
using Ionic.Zip;
using mshtml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ActionCenter
{
	/// <summary>
	/// Interaction logic for DocumentViewer.xaml
	/// </summary>
	public partial class DocumentViewer : Page
	{
		/// <summary>
		/// Guards LoadManual so it runs at most once, even though the Loaded handler can fire
		/// again.
		/// </summary>
		private bool loaded = false;
		/// <summary>
		/// Re-entrancy guard for Navigate. SelectNode raises SelectedItemChanged, which calls
		/// Navigate again, so without this flag every navigation would recurse into itself.
		/// </summary>
		private bool navigating = false;
		/// <summary>
		/// Set only by the back and forward handlers, so that replaying a history entry does not
		/// push it again.
		/// </summary>
		private bool navigatingHistory = false;
		private string contentZip = null;
		private ZipFile zip = null;
		/// <summary>
		/// Archive-relative path of the displayed topic, with no fragment. It is the base for
		/// resolving ../ links and the page reloaded on about:blank.
		/// </summary>
		private string currentPath = null;
		/// <summary>
		/// Contents of layout.css, read the first time a page has a link tag and reused afterwards.
		/// </summary>
		private string css = null;
		/// <summary>
		/// Maps a stemmed word to positions in indexFiles. It stays null until LoadIndex succeeds,
		/// and LoadIndex uses that null as its "not yet loaded" test.
		/// </summary>
		private Dictionary<string, int[]> index = null;
		private string[] indexFiles = null;
		private string[] titles = null;
		/// <summary>
		/// Maps a word form to its stem; reverseStemmedWords maps each stem back to every form
		/// listed for it.
		/// </summary>
		private Dictionary<string, string> stemmedWords = null;
		private Dictionary<string, List<string>> reverseStemmedWords = null;
		private List<string> history = new List<string>();
		/// <summary>
		/// Cursor into history; -1 means the history is empty.
		/// </summary>
		private int historyCurrent = -1;
		/// <summary>
		/// Archive path to tree node. When the table of contents lists a path twice, the first node
		/// is kept.
		/// </summary>
		private Dictionary<string, TreeViewItem> pathToNode = new Dictionary<string, TreeViewItem>();
		private Dictionary<string, int> pathToIndex = new Dictionary<string, int>();
		private DispatcherTimer searchTimer = new DispatcherTimer();
		private DispatcherTimer topicsTimer = new DispatcherTimer();
		/// <summary>
		/// Sorted by title and added to listBoxTopics in the same order, so the list's
		/// SelectedIndex indexes this list directly.
		/// </summary>
		private List<SearchHit> searchHits = null;

		private BitmapImage folderImage = new BitmapImage();
		private BitmapImage pageImage = new BitmapImage();

		/// <summary>
		/// Set when a search hit is opened and consumed in webBrowser1_Navigated, once the new
		/// document exists to highlight.
		/// </summary>
		private bool requestHighlightHits = false;

		public DocumentViewer()
		{
			InitializeComponent();

			// Each keystroke restarts this timer, so a search runs only after 250 ms without
			// typing.
			searchTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
			searchTimer.Tick += new EventHandler(searchTimer_Tick);

			topicsTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
			topicsTimer.Tick += new EventHandler(topicsTimer_Tick);

			// get DPI
			PropertyInfo dpiXProperty = typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static);
			// Both DPI values come from non-public SystemParameters properties; when DpiX does not
			// exist, the single Dpi property is used instead.
			PropertyInfo dpiYProperty = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);
			if (dpiXProperty == null)
				dpiXProperty = dpiYProperty;
			int dpiX = (int)dpiXProperty.GetValue(null, null);
			int icon_size;
			// Tree icons snap down to the nearest available size, e.g. 130 dpi picks 120 and loads
			// "Folder-120" and "Page-120".
			if (dpiX >= 192)
				icon_size = 192;
			else if (dpiX >= 144)
				icon_size = 144;
			else if (dpiX >= 120)
				icon_size = 120;
			else
				icon_size = 96;
			folderImage = FindResource(String.Format("Folder-{0}", icon_size)) as BitmapImage;
			pageImage = FindResource(String.Format("Page-{0}", icon_size)) as BitmapImage;
			// The arrow buttons only have 96 and 192 variants, so 144 dpi falls back to 96.
			if (dpiX >= 192)
				icon_size = 192;
			else
				icon_size = 96;
			((Image)buttonBack.Content).Source = FindResource(String.Format("Left-{0}", icon_size)) as BitmapImage;
			((Image)buttonForward.Content).Source = FindResource(String.Format("Right-{0}", icon_size)) as BitmapImage;
		}

		/// <summary>
		/// Uses the first zip found in the assembly's directory. Any failure, including an empty
		/// tree where Items[0] throws, is swallowed and leaves the page blank.
		/// </summary>
		private void LoadManual()
		{
			try
			{
				string dir = System.IO.Path.GetDirectoryName(System.Windows.Application.ResourceAssembly.Location);
				string[] files = System.IO.Directory.GetFiles(dir, "*.zip", System.IO.SearchOption.TopDirectoryOnly);
				if (files.Length == 0)
					return;
				contentZip = files[0];
				zip = ZipFile.Read(contentZip);
				string hhc = Extract("toc.hhc");
				if (hhc.Length == 0)
					return;

				// Batches the tree updates while the whole table of contents is added.
				treeView1.BeginInit();
				try
				{
					ParseHHCTree(hhc);
				}
				finally
				{
					treeView1.EndInit();
				}
				
				
				// now select the first node
				TreeViewItem first = treeView1.Items[0] as TreeViewItem;
				if (first != null)
				{
					string path = first.Tag as string;
					// Navigate also selects and reveals the node.
					if (path != null)
						Navigate(path);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns the first entry matching the path as text, or an empty string when none matches.
		/// When there is no direct match, it falls back to the first tree path that contains the
		/// given path, e.g. "intro.htm" finds "guide/intro.htm". That fallback is empty until
		/// ParseHHCTree has filled pathToNode.
		/// </summary>
		private string Extract(string path)
		{
			ICollection<ZipEntry> entries = zip.SelectEntries(path);
			if (entries.Count == 0)
			{
				foreach (KeyValuePair<string, TreeViewItem> entry in pathToNode)
				{
					if (entry.Key.Contains(path))
					{
						entries = zip.SelectEntries(entry.Key);
						break;
					}
				}
			}
			using (MemoryStream ms = new MemoryStream())
			{
				if (entries.Count == 0)
					return string.Empty;
				entries.ElementAt(0).Extract(ms);
				ms.Flush();
				ms.Position = 0;
				using (StreamReader sr = new StreamReader(ms))
				{
					return sr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Returns null for a missing entry. LoadIndex then fails while iterating that null, and
		/// its catch reports this as an index load error.
		/// </summary>
		private string[] ExtractLines(string path)
		{
			ICollection<ZipEntry> entries = zip.SelectEntries(path);
			using (MemoryStream ms = new MemoryStream())
			{
				if (entries.Count == 0)
					return null;
				entries.ElementAt(0).Extract(ms);
				ms.Flush();
				ms.Position = 0;
				List<string> lines = new List<string>();
				using (StreamReader sr = new StreamReader(ms))
				{
					while (!sr.EndOfStream)
					{
						lines.Add(sr.ReadLine());
					}
				}
				return lines.ToArray();
			}

		}

		/// <summary>
		/// The base64 text is always the raw bytes, even when they do not decode as an image; width
		/// and height then come back 0. Sizes are converted from 96-per-inch units to points, e.g.
		/// 200 wide becomes 150pt.
		/// </summary>
		private string ExtractBase64AndWidthHeight(string url, out double width, out double height)
		{
			ICollection<ZipEntry> entries = zip.SelectEntries(url);
			using (MemoryStream ms = new MemoryStream())
			{
				if (entries.Count == 0)
				{
					width = 0;
					height = 0;
					return string.Empty;
				}
				entries.ElementAt(0).Extract(ms);
				ms.Flush();
				ms.Position = 0;
				byte[] bytes = ms.ToArray();
				try
				{
					using (MemoryStream ms2 = new MemoryStream(bytes))
					{
						BitmapImage bi = new BitmapImage();
						bi.BeginInit();
						bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
						// OnLoad reads the whole stream at EndInit, so the image stays usable
						// after ms2 is disposed.
						bi.CacheOption = BitmapCacheOption.OnLoad;
						bi.UriSource = null;
						bi.StreamSource = ms2;
						bi.EndInit();
						bi.Freeze();
						width = bi.Width * 72 / 96;
						height = bi.Height * 72 / 96;
					}
				}
				catch
				{
					width = 0;
					height = 0;
				}
				return Convert.ToBase64String(bytes);
			}
		}

		/// <summary>
		/// Expands every ancestor so the selected node is visible. Setting IsSelected raises
		/// SelectedItemChanged, which navigates unless a Navigate call is already running.
		/// </summary>
		private void SelectNode(string path)
		{
			if (pathToNode.Keys.Contains(path))
			{
				TreeViewItem node = pathToNode[path];
				if (node != null)
				{
					node.IsSelected = true;
					for (TreeViewItem parent = node.Parent as TreeViewItem; parent != null; parent = parent.Parent as TreeViewItem)
						parent.IsExpanded = true;
					node.BringIntoView();
				}
			}
		}

		/// <summary>
		/// Navigating after going back drops the forward entries. For example, history [a,b,c] with
		/// the cursor at 0 becomes [a], then [a,d] with the cursor at 1.
		/// </summary>
		private void AddToHistory(string path)
		{
			if (historyCurrent < history.Count - 1)
			{
				history.RemoveRange(historyCurrent + 1, history.Count - 1 - historyCurrent);
			}
			history.Add(path);
			historyCurrent++;
			buttonBack.IsEnabled = (historyCurrent > 0);
			buttonForward.IsEnabled = false;
		}

		/// <summary>
		/// Normalises separators and strips a leading ./. Only ../ paths are resolved against the
		/// directory of currentPath; any other path is treated as archive-rooted. Example:
		/// currentPath "a/b/p.htm" and url "../../x.htm" go from dir "a/b" to "a", then to "",
		/// giving "x.htm".
		/// </summary>
		private string AdjustCurrentPath(string url)
		{
			
			url = url.Replace('\\', '/');
			if (url.StartsWith("./"))
				url = url.Substring(2);
			if (currentPath == null)
				return url;
			if (!url.StartsWith("../"))
				return url;
			int index = currentPath.LastIndexOf('/');
			string dir;
			if (index < 0)
				dir = string.Empty;
			else
				dir = currentPath.Substring(0, index);
			while (url.StartsWith("../"))
			{
				url = url.Substring(3);
				index = dir.LastIndexOf('/');
				if (index < 0)
					dir = string.Empty;
				else
					dir = dir.Substring(0, index);
			}
			if (dir.Length == 0)
				return url;
			return dir + "/" + url;
		}

		/// <summary>
		/// Builds the page in order: normalise the URL, select its tree node, extract the HTML,
		/// inline the CSS, drop _blank targets, then inline the images. History and currentPath
		/// change only when HTML was found.
		/// </summary>
		private void Navigate(string url)
		{
			if (navigating)
				return;
			navigating = true;
			try
			{
				if (url.StartsWith("about:"))
					url = url.Substring(6);
				
				url = AdjustCurrentPath(url);
				int index = url.LastIndexOf('#');
				if (index >= 0)
				{
					// Drops the fragment, so "p.htm#s2" loads p.htm from its top.
					url = url.Substring(0, index);
				}

				SelectNode(url);

				string html = Extract(url);

				// append style sheet
				index = html.IndexOf("<LINK REL=");
				if (index < 0)
					index = html.IndexOf("<link href=");
				if (index >= 0)
				{
					if (css == null)
						css = Extract("layout.css");
					int endIndex = html.IndexOf('>', index);
					html = string.Format("{0}<style>\n{1}\n</style>\n{2}", html.Substring(0, index), css, html.Substring(endIndex + 1));
				}
		
				// convert target="_blank" to target=""
				while (true)
				{
					index = html.IndexOf("target=\"_blank\"");
					if (index < 0)
						break;
					// Removes the whole 15-character attribute, so the link opens in this browser
					// and webBrowser1_Navigating can intercept it.
					html = html.Remove(index, 15);
				}

				// convert images
				int searchStart = 0;
				while (true)
				{
					// The nearer of an uppercase and a lowercase tag after searchStart is taken.
					index = html.IndexOf("<IMG", searchStart);
					int lowerIndex = html.IndexOf("<img", searchStart);
					if (index < 0 || (lowerIndex >= 0 && lowerIndex < index))
						index = lowerIndex;
					if (index < 0)
						break;
					int endIndex = html.IndexOf('>', index);
					int srcStartIndex = html.IndexOf("src=\"", index);
					// Without a double-quoted src after this tag, no later tag has one to inline.
					if (srcStartIndex < 0)
						break;
					int imageEndIndex = html.IndexOf('"', srcStartIndex + 5);
					string image = html.Substring(srcStartIndex + 5, imageEndIndex - srcStartIndex - 5); 
					// Keeps the src from "images/" onward, so "../images/a.png" is looked up as
					// "images/a.png". Any other src is left untouched.
					int depth = image.IndexOf("images/");
					if (depth < 0)
						depth = image.IndexOf("images\\");
					if (depth >= 0)
					{
						image = image.Substring(depth);
						double width, height;
						string base64 = ExtractBase64AndWidthHeight(image, out width, out height);
						string style = (width > 0) ? String.Format(" style=\"width: {0}pt; height: {1}pt;\" ", width, height) : string.Empty;
						// Every inlined image is declared image/png. The size style is added only
						// when the image decoded.
						html = string.Format("{0}data:image/png;base64,{1}\"{2}{3}", html.Substring(0, srcStartIndex + 5), base64, style, html.Substring(imageEndIndex + 1));
						// Moves past the rewritten text: value start, plus the base64 text, the
						// closing quote, the style and one more character.
						searchStart = srcStartIndex + 5 + base64.Length + 1 + style.Length + 1;
					}
					else
					{
						searchStart = srcStartIndex + 5;
					}
				}

				// A missing topic gives empty HTML, which leaves the shown page, currentPath and
				// history unchanged.
				if (html != null && html.Length > 0)
				{
					if (!navigatingHistory)
						AddToHistory(url);

					currentPath = url;
					webBrowser1.NavigateToString(html);
				}
			}
			finally
			{
				navigating = false;
			}
		}

		/// <summary>
		/// A request for about:blank reloads the current topic. When this handler runs during
		/// Navigate, the navigating flag makes that inner call return at once.
		/// </summary>
		private void webBrowser1_Navigating(object sender, NavigatingCancelEventArgs e)
		{
			if (e.Uri != null)
			{
				string url = e.Uri.ToString();
				if (url == "about:blank")
				{
					Navigate(currentPath);
				}
				else if (!url.StartsWith(@"c:\") && !url.StartsWith("mailto:") && !url.StartsWith("http:") && !url.StartsWith("https:") && !url.StartsWith("ftp:") && !url.StartsWith("file:"))
				{
					// Any URL without one of the listed prefixes is treated as an archive topic.
					// It is rendered through Navigate and the browser's own navigation is
					// cancelled.
					Navigate(url);
					e.Cancel = true;
				}
				else
				{
					try
					{
						// Listed schemes and c:\ paths go to the shell; a failure to start them is
						// ignored, and the browser never navigates to them.
						Process.Start(url);
					}
					catch
					{
					}
					e.Cancel = true;
				}
			}
		}

		private void webBrowser1_Navigated(object sender, NavigationEventArgs e)
		{
			// Runs only after the new document has loaded, so the terms can be found in it.
			if (requestHighlightHits)
			{
				requestHighlightHits = false;
				HighlightHits();
			}
		}

		private void Highlight(string search)
		{
			if (webBrowser1.Document == null)
				return;
			IHTMLDocument2 htmlDocument = webBrowser1.Document as IHTMLDocument2;
			if (htmlDocument == null)
				return;
			IHTMLBodyElement htmlBody = htmlDocument.body as IHTMLBodyElement;
			if (htmlBody == null)
				return;
			IHTMLTxtRange htmlRange = htmlBody.createTextRange();
			if (htmlRange == null)
				return;
			// Searches forward with no flags and wraps each match in a light-blue span.
			while (htmlRange.findText(search, 0x3fffffff, 0))
			{
				htmlRange.pasteHTML(String.Format("<span style=\"background-color: {0};\">{1}</span>", "#CEE6FF", htmlRange.htmlText));
			}
		}

		/// <summary>
		/// Uses the same term rules as Search: terms of three or more characters, lower-cased and
		/// stemmed. It highlights each form listed for the stem and then the stem itself.
		/// </summary>
		private void HighlightHits()
		{
			string[] searchList = SplitSearchTerms(textBoxSearch.Text);
			foreach (string search in searchList)
			{
				if (search.Length <= 2)
					continue;
				string stemmedWord = Stem(search.ToLower());
				List<string> stemmedWords = ReverseStem(stemmedWord);
				if (stemmedWords != null)
				{
					foreach (string s in stemmedWords)
						Highlight(s);
				}
				Highlight(stemmedWord);
			}
		}

		/// <summary>
		/// Scans tags between &lt; and &gt;, taking the name up to the first space or &gt;. Names
		/// are matched case-sensitively. An OBJECT of type text/sitemap becomes a node at its
		/// /OBJECT, with its Name and Local params as text and tag. UL makes the last node the
		/// parent and /UL restores the previous parent. In
		/// &lt;UL&gt;&lt;OBJECT&gt;A&lt;/OBJECT&gt;&lt;UL&gt;&lt;OBJECT&gt;B&lt;/OBJECT&gt;&lt;/UL&gt;&lt;/UL&gt;,
		/// B becomes A's child. The first UL pushes null, so top-level items go to the tree itself.
		/// </summary>
		private void ParseHHCTree(string hhc)
		{
			TreeViewItem parent = null;
			TreeViewItem node = null;
			Stack<TreeViewItem> stack = new Stack<TreeViewItem>();
			int index = 0;
			string text = null;
			string local = null;
			bool isPage = false;

			// parse the hhc
			while (true)
			{
				// find start
				int startIndex = hhc.IndexOf('<', index);
				if (startIndex < 0)
					break;
				// find end
				int endIndex = hhc.IndexOf('>', startIndex);
				if (endIndex < 0)
					break;
				// find space separator
				int spaceIndex = hhc.IndexOf(' ', startIndex);
				if (spaceIndex < 0)
				{
					spaceIndex = endIndex;
				}
				else if (endIndex < spaceIndex)
				{
					spaceIndex = endIndex;
				}
				// extract tag
				string tag = hhc.Substring(startIndex + 1, spaceIndex - startIndex - 1);
				if (tag == "OBJECT")
				{
					// get parameters
					string attributes = hhc.Substring(spaceIndex + 1, endIndex - spaceIndex - 1);
					if (attributes.Contains("text/sitemap"))
					{
						isPage = true;
					}
				}
				else if (tag == "/OBJECT")
				{
					if (isPage)
					{
						StackPanel sp = new StackPanel();
						sp.Orientation = Orientation.Horizontal;
						Image image = new Image();
						image.Margin = new Thickness(0, 0, 5, 0);
						image.Source = pageImage;
						TextBlock tb = new TextBlock();
						tb.Text = text;
						sp.Children.Add(image);
						sp.Children.Add(tb);
						node = new TreeViewItem();
						node.Header = sp;
						node.Tag = local;
						// A path listed twice keeps its first node, so selecting the later entry
						// still navigates but reveals the earlier one.
						if (local != null && !pathToNode.Keys.Contains(local))
						{
							try
							{
								pathToNode.Add(local, node);
							}
							catch
							{
							}
						}
						if (parent == null)
							treeView1.Items.Add(node);
						else
						{
							image = ((StackPanel)parent.Header).Children[0] as Image;
							// A parent switches from the page icon to the folder icon when it gets
							// its first child.
							image.Source = folderImage;
							parent.Items.Add(node);
						}
					}
					isPage = false;
					text = null;
					local = null;
				}
				else if (tag == "param")
				{
					// get parameters
					string attributes = hhc.Substring(spaceIndex + 1, endIndex - spaceIndex - 1);
					int valueIndex = attributes.IndexOf("value=\"");
					if (valueIndex >= 0)
					{
						int endValueIndex = attributes.IndexOf('"', valueIndex + 7);
						string value = attributes.Substring(valueIndex + 7, endValueIndex - valueIndex - 7);
						if (attributes.Contains("name=\"Name\""))
						{
							text = value;
						}
						else if (attributes.Contains("name=\"Local\""))
						{
							local = value.Replace('\\', '/');
						}
					}
				}
				else if (tag == "UL")
				{
					stack.Push(parent);
					parent = node;
				}
				else if (tag == "/UL")
				{
					// An unmatched /UL ends parsing, keeping the nodes built so far.
					if (stack.Count == 0)
						break;
					parent = stack.Peek();
					stack.Pop();
				}

				index = endIndex + 1;
			}
		}

		private void treeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			object selected = e.NewValue;
			if (selected != null)
			{
				TreeViewItem node = (TreeViewItem)selected;
				// Entries without a Local param have a null Tag and only group their children.
				if (node.Tag != null)
				{
					string local = node.Tag as string;
					Navigate(local);
				}
			}
		}

		/// <summary>
		/// Words with no stemming entry are their own stem.
		/// </summary>
		private string Stem(string word)
		{
			if (stemmedWords.Keys.Contains(word))
				return stemmedWords[word];
			return word;
		}

		private List<string> ReverseStem(string stemmedWord)
		{
			if (reverseStemmedWords.Keys.Contains(stemmedWord))
				return reverseStemmedWords[stemmedWord];
			return null;
		}

		/// <summary>
		/// Matches only files that contain every counted term. For "print page", file 7, listed
		/// under both, scores 2 and is kept; file 3, under print only, scores 1 and is dropped.
		/// Terms of two characters or fewer are skipped, so input made only of short terms finds
		/// nothing.
		/// </summary>
		private string[] Search(string[] searchList)
		{
			LoadIndex();
			Dictionary<int, int> indices = new Dictionary<int, int>();
			int termCount = 0;
			foreach (string search in searchList)
			{
				if (search.Length <= 2)
					continue;
				termCount++;
				string stemmedWord = Stem(search.ToLower());
				if (index.Keys.Contains(stemmedWord))
				{
					foreach (int i in index[stemmedWord])
					{
						if (indices.Keys.Contains(i))
							indices[i]++;
						else
							indices[i] = 1;
					}
				}
			}
			List<string> results = new List<string>();
			foreach (KeyValuePair<int, int> pair in indices)
			{
				if (pair.Value == termCount)
				{
					results.Add(indexFiles[pair.Key]);
				}
			}
			return results.ToArray();
		}

		private string[] SplitSearchTerms(string searchText)
		{
			// Consecutive separators leave empty strings; the length check in Search and
			// HighlightHits discards them.
			return searchText.Split(new char[] { '\r', '\n', '\t', ' ', ',', ';', '.', '!', '?', ':', '\'', '"', '(', ')', '[', ']', '{', '}', '@', '#', '$', '%', '^', '&', '*', '-', '_', '+', '=', '|', '\\', '/', '<', '>', '\u00A0', '‘', '’', '“', '”' });
		}

		private string[] Search(string searchText)
		{
			return Search(SplitSearchTerms(searchText));
		}

		/// <summary>
		/// index.txt lines hold a word and file numbers. Those numbers index indexFiles.txt, whose
		/// lines line up with titles.txt. Each stemming.txt line must have exactly two fields: a
		/// word form, then its stem.
		/// </summary>
		private void LoadIndex()
		{
			if (index == null)
			{
				try
				{
					index = new Dictionary<string, int[]>();
					string[] lines = ExtractLines("index.txt");
					foreach (string line in lines)
					{
						string[] words = line.Split(new char[] { ' ' });
						if (words.Length > 1)
						{
							string word = words[0];
							int[] values = new int[words.Length - 1];
							for (int i = 1; i < words.Length; i++)
								values[i - 1] = int.Parse(words[i]);
							index.Add(word, values);
						}
					}
					indexFiles = ExtractLines("indexFiles.txt");
					int fileIndex = 0;
					foreach (string file in indexFiles)
						pathToIndex.Add(file, fileIndex++);
					titles = ExtractLines("titles.txt");
					stemmedWords = new Dictionary<string, string>();
					reverseStemmedWords = new Dictionary<string, List<string>>();
					lines = ExtractLines("stemming.txt");
					foreach (string line in lines)
					{
						string[] words = line.Split(new char[] { ' ' });
						if (words.Length == 2)
						{
							stemmedWords.Add(words[0], words[1]);
							if (reverseStemmedWords.Keys.Contains(words[1]))
							{
								reverseStemmedWords[words[1]].Add(words[0]);
							}
							else
							{
								reverseStemmedWords.Add(words[1], new List<string>() { words[0] });
							}
						}
						else
						{
							throw new Exception(Properties.Resources.strInvalidStemming);
						}
					}
				}
				catch
				{
					// Clearing pathToIndex as well lets the next search retry from scratch without
					// adding duplicate keys.
					index = null;
					indexFiles = null;
					stemmedWords = null;
					pathToIndex.Clear();
					throw new Exception(Properties.Resources.strCouldNotLoadFulltextSearchIndex);
				}
			}
		}

		/// <summary>
		/// Runs once per pause in typing. A load failure is shown as a message instead of a list.
		/// </summary>
		void searchTimer_Tick(object sender, EventArgs e)
		{
			searchTimer.Stop();
			listBoxTopics.Items.Clear();
			string[] hits;
			try
			{
				hits = Search(textBoxSearch.Text);
			}
			catch (Exception ex)
			{
				// No archive or a broken index: the reason is shown instead of crashing.
				MessageBox.Show(ex.Message);
				return;
			}
			searchHits = new List<SearchHit>();
			foreach (string hit in hits)
			{
				if (pathToIndex.Keys.Contains(hit))
				{
					int i = pathToIndex[hit];
					string title = titles[i];
					searchHits.Add(new SearchHit(title, i));
				}
			}
			// The list is sorted by title before filling the list box, keeping searchHits aligned
			// with the items.
			searchHits.Sort(delegate(SearchHit x, SearchHit y) { return x.topic.CompareTo(y.topic); });
			listBoxTopics.BeginInit();
			try
			{
				foreach (SearchHit hit in searchHits)
					listBoxTopics.Items.Add(hit.topic);
			}
			finally
			{
				listBoxTopics.EndInit();
			}
		}

		private void textBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			searchTimer.Stop();
			searchTimer.Start();
		}

		void topicsTimer_Tick(object sender, EventArgs e)
		{
			topicsTimer.Stop();
			string old = currentPath;
			int i = listBoxTopics.SelectedIndex;
			if (i >= 0 && i < searchHits.Count)
			{
				requestHighlightHits = true;
				// Selecting the node normally navigates and changes currentPath. When the node was
				// already selected, or the path is not in the tree, currentPath stays the same, so
				// the topic is opened directly. Either way, requestHighlightHits is already set.
				string path = indexFiles[searchHits[i].fileIndex];
				SelectNode(path);
				if (old == currentPath)
				{
					Navigate(path);
				}
			}
		}

		private void listBoxTopics_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (listBoxTopics.SelectedIndex >= 0)
			{
				topicsTimer.Stop();
				topicsTimer.Start();
			}
		}

		private void buttonBack_Click(object sender, RoutedEventArgs e)
		{
			if (historyCurrent > 0)
			{
				navigatingHistory = true;
				try
				{
					// The cursor and button states change before Navigate, so they move even when
					// the entry's topic cannot be extracted.
					historyCurrent--;
					buttonBack.IsEnabled = historyCurrent > 0;
					buttonForward.IsEnabled = historyCurrent < history.Count - 1;
					Navigate(history[historyCurrent]);
				}
				finally
				{
					navigatingHistory = false;
				}
			}
		}

		private void buttonForward_Click(object sender, RoutedEventArgs e)
		{
			if (historyCurrent < history.Count - 1)
			{
				navigatingHistory = true;
				try
				{
					historyCurrent++;
					buttonBack.IsEnabled = historyCurrent > 0;
					buttonForward.IsEnabled = historyCurrent < history.Count - 1;
					Navigate(history[historyCurrent]);
				}
				finally
				{
					navigatingHistory = false;
				}
			}
		}

		private void DockPanel_Loaded(object sender, RoutedEventArgs e)
		{
			if (!loaded)
			{
				loaded = true;
				LoadManual();
			}
		}
	}

	/// <summary>
	/// Pairs a hit's title with its position in indexFiles and titles.
	/// </summary>
	internal struct SearchHit
	{
		public string topic;
		public int fileIndex;

		public SearchHit(string a_topic, int a_fileIndex)
		{
			topic = a_topic;
			fileIndex = a_fileIndex;
		}
	}
}
