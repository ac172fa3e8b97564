/*
 * NUnit tests that drive MainForm as a user would, each on a fresh temporary folder that is also
 * the working folder, so setting.resx starts absent. Controls are found by name, keys are fed
 * through OnKeyDown by reflection, and the private worker-thread fields are read so Settle can
 * wait for the search and page loader and then pump the window's events. Modal windows are
 * answered by a timer queued with Answer before the click that opens them. The tests rely on
 * Linux: chmod, setfsuid from libc and a shell script standing in for the browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace qualeza.software
{
	/// <summary>
	/// The window and the clipboard need a single-threaded apartment, so every test runs on an STA
	/// thread.
	/// </summary>
	[TestFixture, Apartment( ApartmentState.STA )]
	public class MainFormTests
	{
		private string folder;
		private MainForm form;

		[SetUp]
		public void SetUp()
		{
			// A random folder per test keeps runs apart; TearDown deletes it with everything the
			// test made.
			folder = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
			Directory.CreateDirectory( folder );
			// setting.resx is read and written in the working folder.
			Environment.CurrentDirectory = folder;
			form = Start();
		}

		[TearDown]
		public void TearDown()
		{
			// Closing a shown form disposes it, so a form the test already closed is not closed
			// again.
			if( form.IsDisposed == false ){
				form.Close();
			}
			// The working folder is moved out first so the process keeps a valid current directory
			// once the test folder is gone.
			Environment.CurrentDirectory = Path.GetTempPath();
			Directory.Delete( folder, true );
		}

		[Test]
		public void StartShowsTheEmptyWindowWithItsPanel()
		{
			StringAssert.EndsWith( " - 0 images ( 1 / 1 )", form.Text );
			foreach( string name in new string[]{ "textBoxFolder", "buttonFolder", "buttonStop", "buttonPrev", "buttonNext", "buttonPage", "buttonSetting" } ){
				Assert.IsTrue( Find<Control>( name ).Visible, name );
			}
		}

		[Test]
		public void EnterSearchesTheTypedFolderAndIgnoresAMissingOne()
		{
			// Four of these count as images: extensions match regardless of case, .txt does not,
			// and sub/d.jpg counts only while subfolders are searched.
			string images = Images( "a.jpg", "b.JPEG", "c.gif", "e.txt", "sub/d.jpg" );
			int offThread = 0;
			// Counts ItemAdded calls made where the window would need Invoke, which shows whether
			// the search thread marshals them.
			form.ItemAdded += delegate{ offThread += form.InvokeRequired ? 1 : 0; };
			// A folder the user may not read is skipped. Root reads any folder, so the window's
			// thread, whose file rights the search thread takes, searches as another user.
			string locked = Path.Combine( images, "locked" );
			Directory.CreateDirectory( locked );
			Process.Start( "chmod", "000 " + locked ).WaitForExit();
			setfsuid( 65534 );
			try{
				Search( images );
			}finally{
				// Restoring the user and the folder rights lets TearDown delete the locked folder.
				setfsuid( 0 );
				Process.Start( "chmod", "700 " + locked ).WaitForExit();
			}
			StringAssert.Contains( " - 4 images ( 1 / 1 )", form.Text );
			Assert.AreEqual( 0, offThread, "ItemAdded was raised off the window's thread" );
			Assert.AreEqual( 4, List.Items.Count );

			// A folder that does not exist leaves the last searched folder and its four items in
			// place.
			Search( Path.Combine( images, "missing" ) );
			Assert.AreEqual( images, form.SelectedFolder );
			Assert.AreEqual( 4, List.Items.Count );

			// Without subfolders sub/d.jpg drops out, so four images become three.
			form.Subfolder = false;
			Search( images );
			StringAssert.Contains( " - 3 images ( 1 / 1 )", form.Text );
		}

		[Test]
		public void FolderButtonSearchesThePickedFolderAndCancelChangesNothing()
		{
			string images = Images( "a.jpg", "b.gif" );
			TextBox box = Find<TextBox>( "textBoxFolder" );
			box.Text = images;
			// The answer is queued before the click because the folder dialog blocks until it
			// closes.
			Answer( dialog => Find<Button>( dialog, "OK" ).PerformClick() );
			Find<Button>( "buttonFolder" ).PerformClick();
			Settle();
			Assert.AreEqual( images, form.SelectedFolder );
			StringAssert.Contains( " - 2 images", form.Text );

			// After Cancel the selected folder stays and the typed text is left as it was.
			box.Text = folder;
			Answer( dialog => Find<Button>( dialog, "Cancel" ).PerformClick() );
			Find<Button>( "buttonFolder" ).PerformClick();
			Settle();
			Assert.AreEqual( images, form.SelectedFolder );
			Assert.AreEqual( folder, box.Text );
		}

		[Test]
		public void PrevNextAndThePageMenuKeepThePageWithinThePages()
		{
			// At 2 per page three images make two pages, page 1 with two items and page 2 with
			// one.
			form.MaxImages = 2;
			Search( Images( "a.jpg", "b.jpg", "c.jpg" ) );
			Button next = Find<Button>( "buttonNext" );
			Button prev = Find<Button>( "buttonPrev" );
			// Two Next clicks stop at page 2, the last, and two Prev clicks stop at page 1.
			next.PerformClick();
			next.PerformClick();
			Settle();
			Assert.AreEqual( 2, form.CurrentPage );
			Assert.AreEqual( 1, List.Items.Count );
			prev.PerformClick();
			prev.PerformClick();
			Settle();
			Assert.AreEqual( 1, form.CurrentPage );
			Assert.AreEqual( 2, List.Items.Count );

			// The page menu blocks the window's thread until it closes, and handles no timer
			// meanwhile, so another thread picks page 2 and closes the menu as a click does.
			ContextMenu pages = (ContextMenu)typeof(MainForm).GetField( "contextMenuPageSelector", BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( form );
			string shown = "";
			// The menu lists one item per page with the current page checked, so before the pick
			// it reads [1]2.
			Thread user = new Thread( () => {
				Thread.Sleep( 300 );
				foreach( MenuItem item in pages.MenuItems ){
					shown += item.Checked ? "[" + item.Text + "]" : item.Text;
				}
				pages.MenuItems[1].PerformClick();
				// Hide is not public, so it is called by reflection; closing the menu lets the
				// buttonPage click return.
				typeof(ContextMenu).GetMethod( "Hide", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( pages, null );
			} );
			user.Start();
			Find<Button>( "buttonPage" ).PerformClick();
			Settle();
			Assert.AreEqual( "[1]2", shown );
			Assert.AreEqual( 2, form.CurrentPage );
			StringAssert.EndsWith( " - 3 images ( 2 / 2 )", form.Text );
		}

		[Test]
		public void StopEndsARunningSearch()
		{
			string images = Images( "a.jpg" );
			// Enough files that the search outlasts the few milliseconds the window's thread may
			// wait for the processor after starting it.
			for( int n = 0 ; n < 4000 ; n++ ){
				File.Copy( Path.Combine( images, "a.jpg" ), Path.Combine( images, n + ".jpg" ) );
			}
			Find<TextBox>( "textBoxFolder" ).Text = images;
			// Enter is sent directly instead of through Search, which would join the thread and
			// never let Stop act mid-search.
			Key( Find<TextBox>( "textBoxFolder" ), Keys.Enter );
			Find<Button>( "buttonStop" ).PerformClick();
			Settle();
			int stopped = Count();
			// Waiting and pumping again checks that the count no longer grows after Stop.
			Thread.Sleep( 300 );
			Application.DoEvents();
			Assert.Less( stopped, 4001 );
			Assert.AreEqual( stopped, Count(), "the search went on" );
			StringAssert.EndsWith( " images ( 1 / " + form.CurrentNumberOfPage + " )", form.Text );
		}

		[Test]
		public void SettingDialogOkAppliesItsValuesAndCancelChangesNothing()
		{
			form.MaxImages = 2;
			Search( Images( "a.jpg", "b.jpg", "c.jpg" ) );
			Find<Button>( "buttonNext" ).PerformClick();
			Settle();
			Size shownSize = Size.Empty;
			int shownMaxImages = 0;
			bool shownSubfolder = false;
			Answer( dialog => {
				SettingDialog setting = (SettingDialog)dialog;
				shownSize = setting.ImageSize;
				shownMaxImages = setting.MaxImages;
				shownSubfolder = setting.Subfolder;
				setting.ImageSize = new Size( 120, 90 );
				setting.MaxImages = 3;
				setting.Subfolder = false;
				Find<Button>( setting, "OK" ).PerformClick();
			} );
			Find<Button>( "buttonSetting" ).PerformClick();
			Settle();
			// The dialog opens showing the form's current values.
			Assert.AreEqual( new Size( 100, 75 ), shownSize );
			Assert.AreEqual( 2, shownMaxImages );
			Assert.IsTrue( shownSubfolder );
			Assert.AreEqual( new Size( 120, 90 ), form.ImageSize );
			Assert.AreEqual( 3, form.MaxImages );
			Assert.IsFalse( form.Subfolder );
			// OK returns to page 1, which now holds all three images since three fit a page.
			Assert.AreEqual( 1, form.CurrentPage );
			Assert.AreEqual( 3, List.Items.Count );

			Answer( dialog => {
				SettingDialog setting = (SettingDialog)dialog;
				setting.ImageSize = new Size( 50, 50 );
				setting.MaxImages = 1;
				setting.Subfolder = true;
				Find<Button>( setting, "Cancel" ).PerformClick();
			} );
			Find<Button>( "buttonSetting" ).PerformClick();
			Settle();
			Assert.AreEqual( new Size( 120, 90 ), form.ImageSize );
			Assert.AreEqual( 3, form.MaxImages );
			Assert.IsFalse( form.Subfolder );
		}

		[Test]
		public void OpenStartsIExploreOnceForEachSelectedImage()
		{
			string bin = Path.Combine( folder, "bin" );
			string log = Path.Combine( folder, "opened.txt" );
			Directory.CreateDirectory( bin );
			// The fake browser appends its argument count and first argument once per start, so a
			// path with a space must arrive as one argument.
			File.WriteAllText( Path.Combine( bin, "IExplore.exe" ), "#!/bin/sh\necho \"$#:$1\" >> '" + log + "'\n" );
			Process.Start( "chmod", "+x " + Path.Combine( bin, "IExplore.exe" ) ).WaitForExit();
			string path = Environment.GetEnvironmentVariable( "PATH" );
			// Putting bin first on the search path makes this script the IExplore.exe that is
			// started; the finally restores the path.
			Environment.SetEnvironmentVariable( "PATH", bin + ":" + path );
			try{
				string images = Images( "a b.jpg", "c.gif", "d.jpg" );
				Search( images );
				foreach( ListViewItem item in List.Items ){
					item.Selected = item.Text.EndsWith( "d.jpg" ) == false;
				}
				List.ContextMenu.MenuItems[0].PerformClick();
				// Each start is a separate process, so the test waits for both lines instead of
				// reading at once.
				WaitUntil( () => File.Exists( log ) && File.ReadAllLines( log ).Length == 2 );
				// Order is not asserted, as the two processes may write in either order.
				CollectionAssert.AreEquivalent( new string[]{ "1:" + Path.Combine( images, "a b.jpg" ), "1:" + Path.Combine( images, "c.gif" ) }, File.ReadAllLines( log ) );
			}finally{
				Environment.SetEnvironmentVariable( "PATH", path );
			}
		}

		[Test]
		public void CtrlCCopiesTheSelectedFilesAsFileDrop()
		{
			string images = Images( "a.jpg", "b.jpg", "c.jpg" );
			Search( images );
			foreach( ListViewItem item in List.Items ){
				item.Selected = item.Text.EndsWith( "b.jpg" ) == false;
			}
			Key( List, Keys.Control | Keys.C );
			// The copy is expected as a FileDrop list of full paths.
			string[] files = (string[])Clipboard.GetDataObject().GetData( DataFormats.FileDrop );
			CollectionAssert.AreEquivalent( new string[]{ Path.Combine( images, "a.jpg" ), Path.Combine( images, "c.jpg" ) }, files );
		}

		[Test]
		public void ClosingWritesTheSettingsThatTheNextStartReadsBack()
		{
			string images = Images( "a.jpg" );
			Search( images );
			// These values and the folder last searched are expected in setting.resx after
			// closing.
			form.MaxImages = 3;
			form.ImageSize = new Size( 120, 90 );
			form.Subfolder = false;
			form.Size = new Size( 600, 400 );
			Settle();
			form.Close();
			Assert.IsTrue( File.Exists( "setting.resx" ) );

			// The new form reads setting.resx from the same working folder.
			form = Start();
			Assert.AreEqual( images, Find<TextBox>( "textBoxFolder" ).Text );
			Assert.AreEqual( 3, form.MaxImages );
			Assert.AreEqual( new Size( 120, 90 ), form.ImageSize );
			Assert.IsFalse( form.Subfolder );
			Assert.AreEqual( new Size( 600, 400 ), form.Size );
			Assert.AreEqual( FormWindowState.Normal, form.WindowState );
		}

		[Test]
		public void PagesRoundUpAndThumbnailsFitCentredOnWhite()
		{
			form.MaxImages = 1;
			// With no images there is still one page.
			Assert.AreEqual( 1, form.CurrentNumberOfPage );
			form.MaxImages = 3;
			// The folder's own files come before those of sub, so page 1 holds these three, all
			// drawn by one page load as the search has ended before the window takes its events.
			Search( Images( "wide.jpg", "tall.jpg", "zz.jpg", "sub/a.jpg", "sub/b.jpg", "sub/c.jpg" ) );
			// Six images at 3 a page give 2 pages; at 5 a page 6/5 rounds up to 2 as well.
			Assert.AreEqual( 2, form.CurrentNumberOfPage );
			// At 100x75 the red 200x100 image scales by 0.5 to 100x50 with 12.5-pixel white bands
			// above and below, so y 5 and 70 are white and y 37 red; the blue 60x240 scales to
			// about 19x75, centred, so x 10 is white and x 50 blue; zz.jpg, no image, stays white.
			Assert.AreEqual( Color.White, Pixel( "wide.jpg", 50, 5 ) );
			Assert.AreEqual( Color.Red, Pixel( "wide.jpg", 2, 37 ) );
			Assert.AreEqual( Color.White, Pixel( "wide.jpg", 50, 70 ) );
			Assert.AreEqual( Color.White, Pixel( "tall.jpg", 10, 37 ) );
			Assert.AreEqual( Color.Blue, Pixel( "tall.jpg", 50, 2 ) );
			Assert.AreEqual( Color.White, Pixel( "zz.jpg", 50, 37 ) );

			form.MaxImages = 5;
			Assert.AreEqual( 2, form.CurrentNumberOfPage );
		}

		[Test]
		public void AThumbnailSizeOver256ShowsTheMessageAndKeepsTheOldSize()
		{
			bool shown = false;
			// The message box is answered by closing it; without Answer the setter would block the
			// test.
			Answer( box => { shown = true; box.Close(); } );
			form.ImageSize = new Size( 300, 75 );
			Assert.IsTrue( shown );
			Assert.AreEqual( new Size( 100, 75 ), form.ImageSize );
		}

		[DllImport( "libc" )]
		private static extern int setfsuid( int uid );

		private static MainForm Start()
		{
			MainForm main = new MainForm();
			// Show and one round of events let the window load, and read any settings, before a
			// test touches it.
			main.Show();
			Application.DoEvents();
			return main;
		}

		private ListView List{
			get{ return Find<ListView>( "listView" ); }
		}

		private T Find<T>( string name ) where T : Control
		{
			return Find<T>( form, name );
		}

		// Finds a control by its name, or by its text in a dialog whose controls have no names.
		private static T Find<T>( Control parent, string name ) where T : Control
		{
			foreach( Control control in parent.Controls ){
				if( control is T && ( control.Name == name || control.Text == name ) ){
					return (T)control;
				}
				T inner = Find<T>( control, name );
				if( inner != null ){
					return inner;
				}
			}
			return null;
		}

		// Makes the files in the images folder: red, blue and wide or tall by name, .txt as text
		// and zz.jpg as a file that is no image.
		private string Images( params string[] names )
		{
			string images = Path.Combine( folder, "images" );
			foreach( string name in names )
			{
				string file = Path.Combine( images, name );
				Directory.CreateDirectory( Path.GetDirectoryName( file ) );
				if( name.EndsWith( ".txt" ) || name.EndsWith( "zz.jpg" ) ){
					File.WriteAllText( file, "no image" );
					continue;
				}
				bool tall = name.EndsWith( "tall.jpg" );
				using( Bitmap bitmap = new Bitmap( tall ? 60 : 200, tall ? 240 : 100 ) )
				using( Graphics graphics = Graphics.FromImage( bitmap ) ){
					graphics.Clear( tall ? Color.Blue : Color.Red );
					bitmap.Save( file, name.EndsWith( ".gif" ) ? ImageFormat.Gif : ImageFormat.Jpeg );
				}
			}
			return images;
		}

		// The thumbnail's pixel, snapped to white, red or blue.
		private Color Pixel( string name, int x, int y )
		{
			foreach( ListViewItem item in List.Items ){
				if( item.Text.EndsWith( name ) ){
					// The item's ImageIndex points at its thumbnail in LargeImageList.
					Color color = ( (Bitmap)List.LargeImageList.Images[item.ImageIndex] ).GetPixel( x, y );
					// JPEG is lossy, so channels above 200 are snapped: high red and blue is
					// white, else high red is red, else high blue is blue; any other colour is
					// returned as read.
					return color.R > 200 && color.B > 200 ? Color.White : color.R > 200 ? Color.Red : color.B > 200 ? Color.Blue : color;
				}
			}
			throw new ArgumentException( name );
		}

		private void Search( string path )
		{
			TextBox box = Find<TextBox>( "textBoxFolder" );
			box.Text = path;
			Key( box, Keys.Enter );
			// The search hands the window its work and never waits for it.
			Worker( "ImageSearchThread" ).Join();
			Settle();
		}

		private int Count()
		{
			// Reads the image count from the title, as in " - 4 images".
			return int.Parse( Regex.Match( form.Text, @" - (\d+) images" ).Groups[1].Value );
		}

		private static void Key( Control control, Keys keys )
		{
			// OnKeyDown is protected, so reflection calls it to run the control's key handling
			// without a real key press.
			typeof(Control).GetMethod( "OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( control, new object[]{ new KeyEventArgs( keys ) } );
		}

		// Waits, handling the window's events, until the search and the page loader have ended
		// and the window has done what they handed it.
		private void Settle()
		{
			WaitUntil( () => Idle( "ImageSearchThread" ) && Idle( "ListViewUpdateThread" ) );
			Application.DoEvents();
		}

		private bool Idle( string name )
		{
			// A thread field still null means that worker was never started.
			return Worker( name ) == null || Worker( name ).IsAlive == false;
		}

		private Thread Worker( string name )
		{
			// The private field is read by its name, so renaming it in MainForm breaks these
			// tests.
			return (Thread)typeof(MainForm).GetField( name, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( form );
		}

		private static void WaitUntil( Func<bool> done )
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 10 ms for up to 20 seconds, pumping events so work handed to the window
			// can run; the final assert fails the test on timeout.
			while( done() == false && watch.ElapsedMilliseconds < 20000 ){
				Application.DoEvents();
				Thread.Sleep( 10 );
			}
			Assert.IsTrue( done(), "timed out" );
		}

		// Answers the next modal window, which blocks the test until it closes.
		private void Answer( Action<Form> answer )
		{
			// A Windows Forms timer ticks on the window's thread and is still dispatched inside a
			// modal dialog's message loop, so it can answer from there.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate{
				foreach( Form open in Application.OpenForms ){
					// The first visible form other than the main window is taken as the dialog;
					// stopping the timer first makes it answer only once.
					if( open != form && open.Visible ){
						timer.Stop();
						answer( open );
						return;
					}
				}
			};
			timer.Start();
		}
	}
}
