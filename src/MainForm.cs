/*
 * Finds JPEG and GIF files in a folder, and optionally its subfolders, and shows them as
 * thumbnails one page at a time. Setting SelectedFolder clears the shared Items list and starts a
 * search thread. That thread appends ListViewItems and posts ItemAdded to the window thread, where
 * the title is refreshed and the current page is reloaded if the new item belongs on it. Changing
 * CurrentPage clears the list view and starts a thread whose UpdateCurrentPage moves back to the
 * window thread to add that page's items and draw missing thumbnails. MainFormLoad must create
 * both thread objects before any setter runs, because the setters read their ThreadState.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using System.Resources;

namespace qualeza.software
{
	public class MainForm : System.Windows.Forms.Form
	{
		// signaler
		public event ItemAddedEventHandler ItemAdded;

		/// <summary>
		/// Replaced by a new thread on every folder change; Stop and closing abort whichever one is
		/// current.
		/// </summary>
		private Thread ImageSearchThread;
		private Thread ListViewUpdateThread;
		/// <summary>
		/// Holds every file found, in search order, for all pages; the search thread appends to it
		/// and the window thread reads it for paging and the title.
		/// </summary>
		private ArrayList Items = new ArrayList();
		
		private string pSelectedFolder = "";
		public string SelectedFolder{
			get{ return pSelectedFolder; }
			set{ 
				// A path that does not exist is ignored, keeping the previous folder and its
				// results.
				if( Directory.Exists(value) )
				{
					pSelectedFolder = value;
					// The old search is aborted before Items is cleared, so its results do not mix
					// with the new folder's.
					if( ImageSearchThread.ThreadState == ThreadState.Running   ){
						ImageSearchThread.Abort();
					}
					Items.Clear();
					imageList.Images.Clear();
					// This also clears the list view and starts a page reload before any file has
					// been found.
					CurrentPage = 1;
					// This is the search thread's input; SearchImageFile overwrites it as it
					// descends into subfolders.
					CurrentSearchingFolder = value;
					ImageSearchThread = new Thread( new ThreadStart( SearchImageFile ) );
					ImageSearchThread.Start();
				}
			}
		}

		private int pCurrentPage = 1;
		public int CurrentPage{
			get{ return pCurrentPage; }
			set{ 
				// Clamps the value to 1..CurrentNumberOfPage: with 3 pages, 5 becomes 3 and 0
				// becomes 1. The page still reloads when the value does not change.
				pCurrentPage = value < 1 ? 1 : value > CurrentNumberOfPage ? CurrentNumberOfPage : value;
				listView.Clear();
				SetTitle();
                
				if( ListViewUpdateThread.ThreadState == ThreadState.Running   ){
					ListViewUpdateThread.Abort();
				}
				ListViewUpdateThread = new Thread( new ThreadStart( UpdateCurrentPage ) );
				ListViewUpdateThread.Start();
			}
		}
		
		public int CurrentNumberOfPage{
			// Rounds up, so 100 items at 50 per page gives 2 pages, and an empty list still gives
			// 1 page.
			get{ return Items.Count == 0 ? 1 : ( Items.Count - 1 ) / MaxImages + 1; }
		}

		/// <summary>
		/// The catch shows a message because the image list throws on sizes above 256.
		/// </summary>
		public Size ImageSize{
			get{ return imageList.ImageSize; }
			set{
				try{
					if( imageList.ImageSize != value )
					{
						imageList.ImageSize = value;
						// Reassigning the current folder reruns the search, so every thumbnail is
						// redrawn at the new size. While no folder is chosen yet, the stored value
						// is empty and Directory.Exists rejects it.
						SelectedFolder = pSelectedFolder;
					}
				}catch{
					MessageBox.Show("Maximum image size is 256 * 256.");
				}
			}
		}
		
		private int pMaxImages = 50;
		public int MaxImages{
			get{ return pMaxImages; }
			set{
				if( pMaxImages != value )
				{
					pMaxImages = value;
					// A new page size returns to page 1 and reloads it.
					CurrentPage = 1;
				}
			}
		}
		
		private bool pSubfolder = true;
		/// <summary>
		/// Read by SearchImageFile after each folder's files, so a change also affects a search
		/// that is already running.
		/// </summary>
		public bool Subfolder{
			get{ return pSubfolder; }
			set{ pSubfolder = value; }
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonNext;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Button buttonPage;
		private System.Windows.Forms.MenuItem menuItemOpen;
		private System.Windows.Forms.ContextMenu contextMenuPageSelector;
		private System.Windows.Forms.ListView listView;
		private System.Windows.Forms.Panel panelMenu;
		private System.Windows.Forms.Button buttonStop;
		private System.Windows.Forms.MenuItem menuItemCopy;
		private System.Windows.Forms.Button buttonFolder;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.Button buttonPrev;
		private System.Windows.Forms.Button buttonSetting;
		private System.Windows.Forms.TextBox textBoxFolder;
        
		public MainForm(){
			InitializeComponent();
			// The search thread raises this event through BeginInvoke, so the handler runs on the
			// window thread.
			this.ItemAdded += new ItemAddedEventHandler( MainFormItemAdded );
		}

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Run( new MainForm() );
		}
        
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.textBoxFolder = new System.Windows.Forms.TextBox();
			this.buttonSetting = new System.Windows.Forms.Button();
			this.buttonPrev = new System.Windows.Forms.Button();
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.buttonFolder = new System.Windows.Forms.Button();
			this.menuItemCopy = new System.Windows.Forms.MenuItem();
			this.buttonStop = new System.Windows.Forms.Button();
			this.panelMenu = new System.Windows.Forms.Panel();
			this.listView = new System.Windows.Forms.ListView();
			this.contextMenuPageSelector = new System.Windows.Forms.ContextMenu();
			this.menuItemOpen = new System.Windows.Forms.MenuItem();
			this.buttonPage = new System.Windows.Forms.Button();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.buttonNext = new System.Windows.Forms.Button();
			this.panelMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxFolder
			// 
			this.textBoxFolder.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxFolder.Location = new System.Drawing.Point(0, 0);
			this.textBoxFolder.Name = "textBoxFolder";
			this.textBoxFolder.Size = new System.Drawing.Size(395, 19);
			this.textBoxFolder.TabIndex = 0;
			this.textBoxFolder.Text = "";
			this.textBoxFolder.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TextBoxFolderKeyDown);
			// 
			// buttonSetting
			// 
			this.buttonSetting.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonSetting.Image = ((System.Drawing.Image)(resources.GetObject("buttonSetting.Image")));
			this.buttonSetting.Location = new System.Drawing.Point(509, 0);
			this.buttonSetting.Name = "buttonSetting";
			this.buttonSetting.Size = new System.Drawing.Size(19, 19);
			this.buttonSetting.TabIndex = 1;
			this.buttonSetting.Click += new System.EventHandler(this.ButtonSettingClick);
			// 
			// buttonPrev
			// 
			this.buttonPrev.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonPrev.Image = ((System.Drawing.Image)(resources.GetObject("buttonPrev.Image")));
			this.buttonPrev.Location = new System.Drawing.Point(452, 0);
			this.buttonPrev.Name = "buttonPrev";
			this.buttonPrev.Size = new System.Drawing.Size(19, 19);
			this.buttonPrev.TabIndex = 4;
			this.buttonPrev.Click += new System.EventHandler(this.ButtonPrevClick);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.menuItemOpen,
																						this.menuItemCopy});
			// 
			// buttonFolder
			// 
			this.buttonFolder.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonFolder.Image = ((System.Drawing.Image)(resources.GetObject("buttonFolder.Image")));
			this.buttonFolder.Location = new System.Drawing.Point(395, 0);
			this.buttonFolder.Name = "buttonFolder";
			this.buttonFolder.Size = new System.Drawing.Size(38, 19);
			this.buttonFolder.TabIndex = 6;
			this.buttonFolder.Click += new System.EventHandler(this.ButtonFolderClick);
			// 
			// menuItemCopy
			// 
			this.menuItemCopy.Index = 1;
			this.menuItemCopy.Text = "Copy";
			this.menuItemCopy.Click += new System.EventHandler(this.MenuItemCopyClick);
			// 
			// buttonStop
			// 
			this.buttonStop.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonStop.Image = ((System.Drawing.Image)(resources.GetObject("buttonStop.Image")));
			this.buttonStop.Location = new System.Drawing.Point(433, 0);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new System.Drawing.Size(19, 19);
			this.buttonStop.TabIndex = 7;
			this.buttonStop.Click += new System.EventHandler(this.ButtonStopClick);
			// 
			// panelMenu
			// 
			this.panelMenu.Controls.Add(this.textBoxFolder);
			this.panelMenu.Controls.Add(this.buttonFolder);
			this.panelMenu.Controls.Add(this.buttonStop);
			this.panelMenu.Controls.Add(this.buttonPrev);
			this.panelMenu.Controls.Add(this.buttonNext);
			this.panelMenu.Controls.Add(this.buttonPage);
			this.panelMenu.Controls.Add(this.buttonSetting);
			this.panelMenu.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelMenu.Location = new System.Drawing.Point(0, 0);
			this.panelMenu.Name = "panelMenu";
			this.panelMenu.Size = new System.Drawing.Size(528, 19);
			this.panelMenu.TabIndex = 0;
			// 
			// listView
			// 
			this.listView.ContextMenu = this.contextMenu;
			this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listView.LargeImageList = this.imageList;
			this.listView.Location = new System.Drawing.Point(0, 19);
			this.listView.Name = "listView";
			this.listView.Size = new System.Drawing.Size(528, 362);
			this.listView.TabIndex = 1;
			this.listView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ListViewKeyDown);
			this.listView.DoubleClick += new System.EventHandler(this.ListViewDoubleClick);
			// 
			// menuItemOpen
			// 
			this.menuItemOpen.Index = 0;
			this.menuItemOpen.Text = "Open";
			this.menuItemOpen.Click += new System.EventHandler(this.MenuItemOpenClick);
			// 
			// buttonPage
			// 
			this.buttonPage.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonPage.Image = ((System.Drawing.Image)(resources.GetObject("buttonPage.Image")));
			this.buttonPage.Location = new System.Drawing.Point(490, 0);
			this.buttonPage.Name = "buttonPage";
			this.buttonPage.Size = new System.Drawing.Size(19, 19);
			this.buttonPage.TabIndex = 2;
			this.buttonPage.Click += new System.EventHandler(this.ButtonPageClick);
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth16Bit;
			this.imageList.ImageSize = new System.Drawing.Size(100, 75);
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// buttonNext
			// 
			this.buttonNext.Dock = System.Windows.Forms.DockStyle.Right;
			this.buttonNext.Image = ((System.Drawing.Image)(resources.GetObject("buttonNext.Image")));
			this.buttonNext.Location = new System.Drawing.Point(471, 0);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(19, 19);
			this.buttonNext.TabIndex = 3;
			this.buttonNext.Click += new System.EventHandler(this.ButtonNextClick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(528, 381);
			this.Controls.Add(this.listView);
			this.Controls.Add(this.panelMenu);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.Text = "YViewer";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainFormClosing);
			this.Load += new System.EventHandler(this.MainFormLoad);
			this.panelMenu.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#region Setting
		/// <summary>
		/// Reads setting.resx from the working directory. A missing file, missing key or failed
		/// cast silently stops loading at that point, and the remaining settings keep their
		/// defaults. Only the folder text is restored; no search starts until the user presses
		/// Enter or picks a folder.
		/// </summary>
		private void LoadSetting()
		{
			try{
				ResXResourceSet rsc = new ResXResourceSet("setting.resx");
				this.textBoxFolder.Text = rsc.GetString("SelectedFolder");
				MaxImages = (int)rsc.GetObject("MaxImages");
				ImageSize = (Size)rsc.GetObject("ImageSize");
				Subfolder = (bool)rsc.GetObject("Subfolder");
				this.Size = (Size)rsc.GetObject("WindowSize");
				this.WindowState = (FormWindowState)rsc.GetObject("WindowState");
				rsc.Close();
			}
			catch{}
		}

		/// <summary>
		/// Overwrites setting.resx with six values whose keys must match the ones LoadSetting
		/// reads.
		/// </summary>
		private void SaveSetting()
		{
			ResXResourceWriter rsc = new ResXResourceWriter("setting.resx");
			rsc.AddResource("SelectedFolder", SelectedFolder );
			rsc.AddResource("MaxImages", MaxImages );
			rsc.AddResource("ImageSize", ImageSize );
			rsc.AddResource("Subfolder", Subfolder );
			rsc.AddResource("WindowSize", this.Size );
			rsc.AddResource("WindowState", this.WindowState );
			rsc.Close();
		}
		#endregion
        
		private void SetTitle()
		{
			// For example, 120 images on page 2 at 50 per page gives "YViewer - 120 images ( 2 / 3
			// )".
			this.Text = "YViewer - " + Items.Count + " images ( " + CurrentPage + " / " + CurrentNumberOfPage + " )";
			try{
				if( ImageSearchThread.ThreadState == ThreadState.Running ){
					// A marker is appended while the search thread is running.
					this.Text += "<検索中>";
				}
			}
			catch{}
		}

		private string CurrentSearchingFolder;
		private void SearchImageFile()
		{
			string[] files;
			try{
				files = Directory.GetFiles( CurrentSearchingFolder );
			}
			catch( UnauthorizedAccessException ){
				// A folder the user may not read is skipped and the search goes on.
				return;
			}
			int index;
			foreach( string file in files )
			{
				// Matching is case-insensitive and accepts only .jpg, .jpeg and .gif.
				if( file.ToLower().EndsWith(".jpg") || file.ToLower().EndsWith(".jpeg") || file.ToLower().EndsWith(".gif") )
				{
					// The position in Items lets the handler work out which page the file falls
					// on.
					index = Items.Add( new ListViewItem( file ) );
					// Handed to the window's thread, where MainFormItemAdded may touch the
					// controls; the search thread goes on without waiting.
					BeginInvoke( ItemAdded, new object[]{ index } );
				}
			}
			if( Subfolder )
			{
				string[] folders = Directory.GetDirectories( CurrentSearchingFolder );
				foreach( string folder in folders )
				{
					// Recursion is depth-first. The field is reassigned because the method takes
					// no parameters; the parent has already fetched its own arrays, so its loop is
					// unaffected.
					CurrentSearchingFolder = folder;
					SearchImageFile();
				}
			}
		}

		private void UpdateCurrentPage()
		{
			// The page loader thread hands the call over to the window's thread.
			if( InvokeRequired ){
				BeginInvoke( new MethodInvoker( UpdateCurrentPage ) );
				return;
			}
			try{
				// Page 2 at 50 per page covers indices 50 to 99. On a short last page, Items[n]
				// throws past the end and the catch ends the loop. The Contains check keeps
				// repeated calls, one per added item, from adding duplicates.
				for( int n = ( CurrentPage - 1 ) * MaxImages ; n < CurrentPage * MaxImages ; n++ )
				{
					ListViewItem item = (ListViewItem)Items[n];
					if( listView.Items.Contains(item) == false ){
						listView.Items.Add( item );
					}
				}
			}
			catch{}

			// A single blank bitmap is reused for every thumbnail drawn in this pass.
			Bitmap thumImg = new Bitmap( ImageSize.Width, ImageSize.Height );
			Graphics gra = Graphics.FromImage( thumImg );

			foreach( ListViewItem item in listView.Items )
			{
				// -1 marks an item not yet drawn. Items keep their index after leaving the list
				// view, so revisiting a page skips redrawing.
				if( item.ImageIndex == -1 )
				{
					gra.Clear(Color.White);
					try
					{
						Image img = Image.FromFile( item.Text );
						int width = ImageSize.Width;
						// Scales to fit and centres. An 800x600 image in a 100x75 thumbnail gives
						// 100x75. A 600x800 image gives a height of 133, which is over 75, so it
						// becomes 56x75 drawn at x=22.
						int height = img.Size.Height * ImageSize.Width / img.Size.Width;
                        
						if( height > ImageSize.Height )
						{
							width = img.Size.Width * ImageSize.Height / img.Size.Height;
							height = ImageSize.Height;
						}
						gra.DrawImage( img , ( ImageSize.Width - width ) / 2, ( ImageSize.Height - height ) /2 , width , height );
						img.Dispose();
					}
					catch{}
					// Reached even when loading or drawing failed, so every item gets an index; a
					// failed file keeps the blank thumbnail.
					item.ImageIndex = imageList.Images.Add( thumImg , Color.Transparent );
				}
			}
			// Released here because the bitmap and graphics are created again on every page
			// update.
			gra.Dispose();
			thumImg.Dispose();
			GC.Collect();
		}

		private void OpenImages()
		{
			foreach( ListViewItem item in listView.SelectedItems )
			{
				// Opens each selected file in Internet Explorer; the path is quoted so spaces
				// survive.
				System.Diagnostics.Process.Start("IExplore.exe", "\"" + item.Text + "\"");
			}
		}
        
		private void CopyImages()
		{
			this.Cursor = Cursors.WaitCursor;
			if( listView.SelectedItems.Count > 0 ){
				string[] files = new string[listView.SelectedItems.Count];
				for( int n = 0 ; n < listView.SelectedItems.Count ; n++ ){
					files[n] = listView.SelectedItems[n].Text;
				}
				// The FileDrop format lets the files be pasted as files, and true keeps the data
				// on the clipboard after the program exits.
				Clipboard.SetDataObject( new DataObject( DataFormats.FileDrop , files ) , true );
			}
			this.Cursor = Cursors.Default;
		}

		private void StopSearching(){
			try{
				if( ImageSearchThread.ThreadState == ThreadState.Running ){
					ImageSearchThread.Abort();
				}
			}catch{}
			// Refreshing the title drops the searching marker once the thread has stopped.
			SetTitle();
		}

		private void MainFormItemAdded( int index )
		{			
			SetTitle();	
			// At 50 per page on page 1, only indices 0 to 49 trigger a reload.
			if( index >= ( CurrentPage - 1 ) * MaxImages && index < CurrentPage * MaxImages ){
				UpdateCurrentPage();
			}
		}

		#region Controlls
		private void ButtonSettingClick(object sender, System.EventArgs e)
		{
			SettingDialog dialog = new SettingDialog();
			dialog.ImageSize = ImageSize;
			dialog.MaxImages = MaxImages;
			dialog.Subfolder = Subfolder;
			// On OK, ImageSize is applied first and may restart the search; MaxImages then returns
			// to page 1.
			if( dialog.ShowDialog() == DialogResult.OK )
			{
				ImageSize = dialog.ImageSize;
				MaxImages = dialog.MaxImages;
				Subfolder = dialog.Subfolder;
			}
		}

		private void ButtonFolderClick(object sender, System.EventArgs e)
		{
			FolderBrowserDialog dialog = new FolderBrowserDialog();
			dialog.SelectedPath = textBoxFolder.Text;
			dialog.Description = "Select Folder";
			if( dialog.ShowDialog() == DialogResult.OK ){
				textBoxFolder.Text = dialog.SelectedPath;
				SelectedFolder = dialog.SelectedPath;
			}
		}

		private void TextBoxFolderKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if( e.KeyCode == Keys.Enter ){
				SelectedFolder = textBoxFolder.Text;
			}
		}

		private void MainFormLoad(object sender, System.EventArgs e)
		{
			// Created unstarted, so the setters' ThreadState checks have a thread to read before
			// any search or page load.
			ImageSearchThread = new Thread( new ThreadStart( SearchImageFile ) );
			ListViewUpdateThread = new Thread( new ThreadStart( UpdateCurrentPage ) );
			// The image list copies thumImg on each Add only once its handle exists, so the handle
			// is made before the first thumbnail is added.
			IntPtr imageListHandle = imageList.Handle;
			LoadSetting();
			SetTitle();
		}

		private void MainFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The finally block clears each reference even if Abort throws.
			try{ ImageSearchThread.Abort(); }finally{ ImageSearchThread = null; }
			try{ ListViewUpdateThread.Abort(); }finally{ ListViewUpdateThread = null; }
			SaveSetting();
		}

		private void ButtonPrevClick(object sender, System.EventArgs e)
		{
			CurrentPage--;
		}

		private void ButtonNextClick(object sender, System.EventArgs e)
		{
			CurrentPage++;
		}

		private void ButtonPageClick(object sender, System.EventArgs e)
		{
			this.contextMenuPageSelector.MenuItems.Clear();
			// Builds one menu entry per page, with the current page checked; SelectPage parses the
			// number back from the entry text.
			for( int n = 1 ; n < CurrentNumberOfPage + 1 ; n++ )
			{
				MenuItem item = new MenuItem( n.ToString() , new EventHandler( SelectPage ) );
				if( CurrentPage == n ){
					item.Checked = true;
				}
				contextMenuPageSelector.MenuItems.Add( item );
			}
			contextMenuPageSelector.Show( this , PointToClient( Cursor.Position ) );
		}

		private void SelectPage( object sender , EventArgs e )
		{
			CurrentPage = int.Parse( ( (MenuItem)sender ).Text );
		}

		private void ListViewDoubleClick(object sender, System.EventArgs e)
		{
			OpenImages();
		}

		private void MenuItemOpenClick(object sender, System.EventArgs e)
		{
			OpenImages();
		}

		private void MenuItemCopyClick(object sender, System.EventArgs e)
		{
			CopyImages();
		}

		private void ButtonStopClick(object sender, System.EventArgs e)
		{
			StopSearching();
		}

		private void ListViewKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Enter opens the selected images and Ctrl+C copies them, matching the context menu.
			if( e.KeyCode == Keys.Return )
			{
				OpenImages();
			}
			else if( e.KeyCode == Keys.C && e.Control )
			{
				CopyImages();
			}
		}
		#endregion
	}
}
