namespace ActionCenter {
	using System.Windows;
	using System.Windows.Controls;


	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {

        /// <summary>
        /// The document viewer window for the JFR Document.
        /// </summary>
        private DocumentViewer documentViewer;

		/// <summary>
		/// Initializes a new instance of the <see cref="MainWindow"/> class.
		/// </summary>
		public MainWindow() {   
			// Must run first, because mainFrame stays null until this loads the XAML.
			InitializeComponent();
			this.documentViewer = new DocumentViewer();
            // The frame shows the viewer as its content, filling the full-width lower row.
            this.mainFrame.Navigate(documentViewer);
		}
}
}
