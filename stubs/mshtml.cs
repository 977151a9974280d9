// Stand-in for mshtml, Internet Explorer's HTML object library, which on Windows WPF's
// WebBrowser hands out as a COM object. No package serves it and there is no COM here, so
// this holds only the members that DocumentViewer.Highlight calls, so that the program builds.
// The browser's real document does not implement these plain interfaces, so Highlight marks nothing.
namespace mshtml
{
	public interface IHTMLDocument2
	{
		object body { get; }
	}

	public interface IHTMLBodyElement
	{
		IHTMLTxtRange createTextRange();
	}

	public interface IHTMLTxtRange
	{
		bool findText(string String, int count, int Flags);
		void pasteHTML(string html);
		string htmlText { get; }
	}
}
