/*
 * Runs a WPF test window that shows camera results and live video in a 5×4 grid and hands
 * acquisition control to one swappable mode object (image processing, webcam or symmetric load).
 * The constructor registers four notification callbacks with the interop server, initializes it
 * with the executable path, creates a PLC site only when configured, builds the XAML tree and
 * starts image processing mode. Window_Loaded later fills imageCells by looking up named controls,
 * so the cell accessors and the click and store handlers only work after loading. Server
 * notifications are posted to the synchronization context captured at construction and then
 * forwarded to whichever mode is current. Closing the window releases the server.
 */
using IntactVisionServer.TestDialog;
using IntactVisionServerInterop;
using System;
using System.Collections.Generic;
using System.Windows.Media;
namespace IntactVisionServer.TestDialogInterop;

using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, IMainWindow
{
    /// <summary>
    /// Held in static fields so the delegate instances passed to RegisterCallbackHandlers stay
    /// referenced while the class is loaded; a second MainWindow would overwrite them.
    /// </summary>
    private static NotifyCameraFreeDelegate NotifyCameraFreeDelegate;
    private static NotifyNewResultDelegate NotifyNewResultDelegate;
    private static NotifyImageProcessingSuspendedDelegate NotifyImageProcessingSuspendedDelegate;
    private static NotifyImageProcessingResumedDelegate NotifyImageProcessingResumedDelegate;
    /// <summary>
    /// Captured once in the constructor and used by the four notification handlers to post work
    /// back to the thread that created the window.
    /// </summary>
    private SynchronizationContext synchronizationContext;

    /// <summary>
    /// Indexed [row, column]: result cells sit in columns 0 and 2 and video cells in columns 1 and
    /// 3. Entries stay null until Window_Loaded runs.
    /// </summary>
    private ImageCell[,] imageCells = new ImageCell[5, 4];
    /// <summary>
    /// Flipped on each image click: false means all cells are shown, true means one cell fills the
    /// grid.
    /// </summary>
    private bool isGridExpanded = false;

    /// <summary>
    /// Constructor.
    /// </summary>
    public MainWindow()
    {
        // Capture the caller's conext to be able to call back into it later.
        this.synchronizationContext = SynchronizationContext.Current;

        // Initialize interop
        string fullName = Process.GetCurrentProcess().MainModule.FileName;
        NotifyCameraFreeDelegate = this.OnNotifyCameraFree;
        NotifyNewResultDelegate = this.OnNotifyNewResult;
        NotifyImageProcessingSuspendedDelegate = this.OnNotifyImageProcessingSuspended;
        NotifyImageProcessingResumedDelegate = this.OnNotifyImageProcessingResumed;
        // Handlers are registered before Initialize, while Mode is still null, which is why each
        // handler checks Mode for null before posting.
        IntactVisionServerInterop.IntactVisionServer.RegisterCallbackHandlers(NotifyCameraFreeDelegate, NotifyNewResultDelegate, NotifyImageProcessingSuspendedDelegate, NotifyImageProcessingResumedDelegate);
        // The full path of the running executable's main module is passed to the server.
        IntactVisionServerInterop.IntactVisionServer.Initialize(fullName);

        // The comparison is exact and case-sensitive, so a missing key or any value other than
        // "yes" leaves Site null, and the modes are then constructed with a null site.
        if (System.Configuration.ConfigurationManager.AppSettings["UsePlc"] == "yes")
        {
            Site = new NeoIntactTwinCatMini.Site(ignorePlc: false);
        }

        this.InitializeComponent();

        // Mode is null at this point, so the stop and uninitialize step is skipped and image
        // processing becomes the starting mode.
        RunImageProcessingMode();

        this.ShownText = new LinkedList<string>();
    }

    /// <summary>
    /// Depth-first search of the visual tree. It returns the first element of type T whose Name
    /// equals childName, or the first T at all if childName is null or empty. It returns null when
    /// nothing matches or parent is null.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent, string childName)
       where T : DependencyObject
    {
        // Confirm parent and childName are valid. 
        if (parent == null)
        {
            return null;
        }

        T foundChild = null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            // If the child is not of the request child type child
            T childType = child as T;
            // Only elements that are not T are searched further. An element of type T with the
            // wrong name is neither returned nor descended into, so a matching element nested
            // inside it is not found.
            if (childType == null)
            {
                foundChild = FindChild<T>(child, childName);

                if (foundChild != null)
                {
                    break;
                }
            }
            else if (!string.IsNullOrEmpty(childName))
            {
                // With a name filter, a T that is not a FrameworkElement has no Name to compare
                // and is skipped.
                var frameworkElement = child as FrameworkElement;

                if (frameworkElement != null && frameworkElement.Name == childName)
                {
                    foundChild = (T)child;
                    break;
                }
            }
            else
            {
                // With no name given, the first T in depth-first order wins.
                foundChild = (T)child;
                break;
            }
        }

        return foundChild;
    }

    private NeoIntactTwinCatMini.Site Site { get; set; }
    private IMode Mode { get; set; }
    private LinkedList<string> ShownText { get; set; }

    public void ShowText(string text)
    {
        DateTime dateTime = DateTime.Now;
        // The newest entry goes on top. The timestamp parts are not zero-padded: at 5 min 7 s 42
        // ms the line reads "5.7.42: text". The text is never trimmed, so it grows for the whole
        // session.
        resultText.Text = dateTime.Minute + "." + dateTime.Second + "." + dateTime.Millisecond + ": " + text + "\n" + resultText.Text; 
    }

    /// <summary>
    /// Maps result id 1..10 to a cell: row is (id-1)/2, column is 0 for odd ids and 2 for even ids.
    /// For example, id 7 gives {3, 0}.
    /// </summary>
    private int[] GetResultIndices(int id)
    {
        switch (id)
        {
            case 1: return new int[] { 0, 0 };
            case 2: return new int[] { 0, 2 };
            case 3: return new int[] { 1, 0 };
            case 4: return new int[] { 1, 2 };
            case 5: return new int[] { 2, 0 };
            case 6: return new int[] { 2, 2 };
            case 7: return new int[] { 3, 0 };
            case 8: return new int[] { 3, 2 };
            case 9: return new int[] { 4, 0 };
            case 10: return new int[] { 4, 2 };
        }
        // Any id outside 1..10, including 0, throws.
        throw new ArgumentException("GetResultImage: id not valid");
    }

    /// <summary>
    /// Same rows as GetResultIndices, one column to the right: column 1 for odd ids and 3 for even
    /// ids. For example, id 4 gives {1, 3}.
    /// </summary>
    private int[] GetVideoIndices(int id)
    {
        switch (id)
        {
            case 1: return new int[] { 0, 1 };
            case 2: return new int[] { 0, 3 };
            case 3: return new int[] { 1, 1 };
            case 4: return new int[] { 1, 3 };
            case 5: return new int[] { 2, 1 };
            case 6: return new int[] { 2, 3 };
            case 7: return new int[] { 3, 1 };
            case 8: return new int[] { 3, 3 };
            case 9: return new int[] { 4, 1 };
            case 10: return new int[] { 4, 3 };
        }
        throw new ArgumentException("GetResultImage: id not valid");
    }

    public System.Windows.Controls.Image GetResultImage(int id)
    {
        int[] index = GetResultIndices(id);
        // Depends on Window_Loaded having filled imageCells; called earlier, the cell is null.
        return this.imageCells[index[0], index[1]].CamImage;
    }

    public System.Windows.Controls.Image GetVideoImage(int id)
    {
        int[] index = GetVideoIndices(id);
        return this.imageCells[index[0], index[1]].CamImage;
    }

    public void WriteInfoResult(int id, string text) 
    {
        int[] index = GetResultIndices(id);
        // Writes to the cell's Info text block, which is separate from the fixed R/V label set in
        // Window_Loaded.
        this.imageCells[index[0], index[1]].LabelInfo.Text = text;
    }

    public void WriteInfoVideo(int id, string text)
    {
        int[] index = GetVideoIndices(id);
        this.imageCells[index[0], index[1]].LabelInfo.Text = text;
    }
    /// <summary>
    /// Start the acquisition.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void butStartAcquisition_Click(object sender, RoutedEventArgs e)
    {
        // Mode is assigned in the constructor, so the button handlers always have a mode to
        // forward to.
        this.Mode.StartAcquisition();
    }

    /// <summary>
    /// Stop the acquisition.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void butStopAcquisition_Click(object sender, RoutedEventArgs e)
    {
        this.Mode.StopAcquisition();
    }

    /// <summary>
    /// Suspend the acquisition.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void butSuspendAcquisition_Click(object sender, RoutedEventArgs e)
    {
        this.Mode.SuspendAcquisition();
    }

    /// <summary>
    /// Resume the acquisition.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void butResumeAcquisition_Click(object sender, RoutedEventArgs e)
    {
        this.Mode.ResumeAcquisition();
    }

    /// <summary>
    /// Scroll handler of a cell border; nothing to do.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Border_Scroll(object sender, ScrollEventArgs e)
    {
    }

    /// <summary>
    /// Show only the images with the given indices.
    /// The images in the expanded row have double size
    /// while all images outside this row shrink to
    /// zero size.
    /// </summary>
    /// <param name="row">Index in the expanded row.</param>
    /// <param name="col">Index in the expanded column.</param>
    private void ExpandGrid(int row, int col)
    {
        // Listed in grid order, so array index equals row or column index.
        RowDefinition[] rowDef = { RowDef0, RowDef1, RowDef2, RowDef3, RowDef4 };
        ColumnDefinition[] columnDef = { ColDef0, ColDef1, ColDef2, ColDef3 };

        // Expand the row which user selected
        for (int index = 0; index < 5; index++)
        {
            if (row == index)
            {
                // The chosen row takes all star space and every other row gets zero pixels.
                // Combined with the column loop, exactly one cell stays visible.
                rowDef[index].Height = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                rowDef[index].Height = new GridLength(0, GridUnitType.Pixel);
            }
        }

        // Expand the column which user selected
        for (int index = 0; index < 4; index++)
        {
            if (col == index)
            {
                columnDef[index].Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                columnDef[index].Width = new GridLength(0, GridUnitType.Pixel);
            }
        }
    }

    /// <summary>
    /// Back to compressed grid.
    /// </summary>
    private void CompressGrid()
    {
        // Restores equal 1* sizing for all five rows and four columns, undoing ExpandGrid.
        RowDef0.Height = new GridLength(1, GridUnitType.Star);
        RowDef1.Height = new GridLength(1, GridUnitType.Star);
        RowDef2.Height = new GridLength(1, GridUnitType.Star);
        RowDef3.Height = new GridLength(1, GridUnitType.Star);
        RowDef4.Height = new GridLength(1, GridUnitType.Star);
        ColDef0.Width = new GridLength(1, GridUnitType.Star);
        ColDef1.Width = new GridLength(1, GridUnitType.Star);
        ColDef2.Width = new GridLength(1, GridUnitType.Star);
        ColDef3.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// Find the indices of an image in the imageCell array.
    /// </summary>
    /// <param name="image">Image.</param>
    /// <returns>Indices in the imageCell list; null if not found.</returns>
    private int[] FindImage(System.Windows.Controls.Image image)
    {
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                // Compares by reference over all 20 cells, returning the first cell whose CamImage
                // is this exact control.
                if (this.imageCells[i, j].CamImage == image)
                {
                    return new int[] { i, j };
                }
            }
        }

        return null;
    }

    private void ImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        System.Windows.Controls.Image image = sender as System.Windows.Controls.Image;
        System.Windows.Controls.ScrollViewer scroller;
        int[] index;
        int row;
        int col;

        // The clicked image's cell position selects which row and column ExpandGrid keeps.
        index = FindImage(image);
        scroller = imageCells[index[0], index[1]].ScrollViewer;
        row = index[0];
        col = index[1];

        // The first click shows the image at native pixel size (Stretch.None) inside a scrollable
        // viewer filling the grid. While expanded only that cell is visible, so the next click
        // lands on the same image and restores its scrollbars and Uniform stretch before the grid
        // is compressed.
        if (!this.isGridExpanded)
        {
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            image.Stretch = Stretch.None;
            this.ExpandGrid(row, col);
            this.isGridExpanded = true;
        }
        else
        {
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            image.Stretch = Stretch.Uniform;
            this.CompressGrid();
            this.isGridExpanded = false;
        }
    }

    /// <summary>
    /// Store the current images
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void butStoreImages_Click(object sender, RoutedEventArgs e)
    {
        // A fixed folder, created if missing; CreateDirectory also creates any missing parent
        // folders.
        string folder = @"C:\Temp\IntactVisionServer.TestDialog";
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Result cells are saved as Result_0..Result_9 in id order (id 1 becomes Result_0). A
        // Source that is not a BitmapImage arrives as null and, through the catch in StoreImage,
        // produces no file.
        StoreImage(this.imageCells[0, 0].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_0.BMP"));
        StoreImage(this.imageCells[0, 2].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_1.BMP"));
        StoreImage(this.imageCells[1, 0].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_2.BMP"));
        StoreImage(this.imageCells[1, 2].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_3.BMP"));
        StoreImage(this.imageCells[2, 0].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_4.BMP"));
        StoreImage(this.imageCells[2, 2].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_5.BMP"));
        StoreImage(this.imageCells[3, 0].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_6.BMP"));
        StoreImage(this.imageCells[3, 2].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_7.BMP"));
        StoreImage(this.imageCells[4, 0].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_8.BMP"));
        StoreImage(this.imageCells[4, 2].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Result_9.BMP"));

        // Video cells follow the same numbering as Video_0..Video_9.
        StoreImage(this.imageCells[0, 1].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_0.BMP"));
        StoreImage(this.imageCells[0, 3].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_1.BMP"));
        StoreImage(this.imageCells[1, 1].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_2.BMP"));
        StoreImage(this.imageCells[1, 3].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_3.BMP"));
        StoreImage(this.imageCells[2, 1].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_4.BMP"));
        StoreImage(this.imageCells[2, 3].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_5.BMP"));
        StoreImage(this.imageCells[3, 1].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_6.BMP"));
        StoreImage(this.imageCells[3, 3].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_7.BMP"));
        StoreImage(this.imageCells[4, 1].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_8.BMP"));
        StoreImage(this.imageCells[4, 3].CamImage.Source as System.Windows.Media.Imaging.BitmapImage, System.IO.Path.Combine(folder, "Video_9.BMP"));
    }

    /// <summary>
    /// Stores the given BitmapImage to the specified filename according
    /// to the file type given by the extension of the filename.
    /// </summary>
    /// <param name="image"></param>
    /// <param name="filename"></param>
    private void StoreImage(BitmapImage image, string filename)
    {
        try
        {
            // Encodes one frame as BMP. FileMode.Create overwrites an existing file of the same
            // name.
            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var fileStream = new FileStream(filename, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }
        catch { }
    }

    /// <summary>
    /// Run the application in plc controlled image processing mode.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void chbModeImgProc_Checked(object sender, RoutedEventArgs e)
    {
        RunImageProcessingMode();
    }

    /// <summary>
    /// Run the application in webcam mode, i.e. output only the webcam streams.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void chbModeWebcam_Checked(object sender, RoutedEventArgs e)
    {
        RunWebcamMode();
    }

    /// <summary>
    /// Run the application in symmetric load mode.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void chbModeSymLoad_Checked(object sender, RoutedEventArgs e)
    {
        this.RunSymmetricLoadMode();
    }

    /// <summary>
    /// Run the application in image processing mode.
    /// </summary>
    private void RunImageProcessingMode()
    {
        // Switching does nothing if this mode is already active. Otherwise the old mode is stopped
        // and then uninitialized before the new one is created and initialized.
        if (this.Mode is not ImageProcessingMode)
        {
            if (this.Mode != null)
            {
                this.Mode.StopAcquisition();
                this.Mode.Uninitialize();
            }
            this.Mode = new ImageProcessingMode(this, this.Site);
            this.Mode.Initialize();
        }
    }

    /// <summary>
    /// Run the application in webcam mode.
    /// </summary>
    private void RunWebcamMode() 
    {
        // Same switch sequence; webcam mode is built without the PLC site.
        if (this.Mode is not WebcamMode) 
        {
            if (this.Mode != null)
            {
                this.Mode.StopAcquisition();
                this.Mode.Uninitialize();
            }
            this.Mode = new WebcamMode(this);
            this.Mode.Initialize();
        }
    }

    /// <summary>
    /// Run the application in symmetric load mode
    /// </summary>
    private void RunSymmetricLoadMode()
    {
        // Same switch sequence, passing the PLC site as image processing mode does.
        if (this.Mode is not SymmetricLoadMode)
        {
            if (this.Mode != null)
            {
                this.Mode.StopAcquisition();
                this.Mode.Uninitialize();
            }
            this.Mode = new SymmetricLoadMode(this, this.Site);
            this.Mode.Initialize();
        }
    }

    /// <summary>
    /// Called when a camera is free again.
    /// </summary>
    /// <param name="cameraName"></param>
    private void OnNotifyCameraFree(String cameraName)
    {
        if (this.Mode != null)
        {
            // Post does not wait, so the server's calling thread returns at once. The lambda reads
            // this.Mode only when it runs, so after a mode switch the notification reaches the new
            // mode.
            this.synchronizationContext.Post(new SendOrPostCallback(o =>
            { this.Mode.OnNotifyCameraFree(cameraName); }), null);
        }
    }

    /// <summary>
    /// Called when an image processing result is available
    /// </summary>
    /// <param name="resultId"></param>
    /// <param name="imageProcessorId"></param>
    private void OnNotifyNewResult(int resultId, int imageProcessorId)
    {
        if (this.Mode != null)
        {

            // Same marshalling as OnNotifyCameraFree; both ids are captured by the lambda.
            this.synchronizationContext.Post(new SendOrPostCallback(o =>
            { this.Mode.OnNotifyNewResult(resultId, imageProcessorId); }), null);
        }
    }

    /// <summary>
    /// Called when an image processor group has been suspended.
    /// </summary>
    private void OnNotifyImageProcessingSuspended(int groupId)
    {
        if (this.Mode != null)
        {
            // Posted like the other notifications; groupId is forwarded unchanged.
            this.synchronizationContext.Post(new SendOrPostCallback(o =>
            { this.Mode.OnNotifyImageProcessingSuspended(groupId); }), null);
        }
    }

    /// <summary>
    /// Called when an image processor group has been resumed.
    /// </summary>
    private void OnNotifyImageProcessingResumed(int groupId)
    {
        if (this.Mode != null)
        {
            // Posted like the other notifications; groupId is forwarded unchanged.
            this.synchronizationContext.Post(new SendOrPostCallback(o =>
            { this.Mode.OnNotifyImageProcessingResumed(groupId); }), null);
        }
    }

    /// <summary>
    /// Called when the main window has been initialized,
    /// but before it is loaded into the screen.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Initialized(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Called when the main window is loaded.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Each grid cell is a ContentControl named by row and column, so row 2, column 3 is
        // "Content_23". Inside it, the image, the two text blocks and the scroll viewer are found
        // by their names.
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                // The search starts from Application.Current.MainWindow, not from this instance.
                ContentControl content = MainWindow.FindChild<ContentControl>(Application.Current.MainWindow, $"Content_{i}{j}");
                this.imageCells[i, j] = new ImageCell
                {
                    CamImage = MainWindow.FindChild<System.Windows.Controls.Image>(content, "CamImage"),
                    LabelId = MainWindow.FindChild<TextBlock>(content, "Id"),
                    LabelInfo = MainWindow.FindChild<TextBlock>(content, "Info"),
                    ScrollViewer = MainWindow.FindChild<ScrollViewer>(content, "Scroller")
                };
            }
        }

        // The labels match the id mapping: R1..R10 on result cells and V1..V10 on video cells, the
        // same ids used by GetResultIndices and GetVideoIndices.
        this.imageCells[0, 0].LabelId.Text = "R1";
        this.imageCells[0, 2].LabelId.Text = "R2";

        this.imageCells[1, 0].LabelId.Text = "R3";
        this.imageCells[1, 2].LabelId.Text = "R4";

        this.imageCells[2, 0].LabelId.Text = "R5";
        this.imageCells[2, 2].LabelId.Text = "R6";

        this.imageCells[3, 0].LabelId.Text = "R7";
        this.imageCells[3, 2].LabelId.Text = "R8";

        this.imageCells[4, 0].LabelId.Text = "R9";
        this.imageCells[4, 2].LabelId.Text = "R10";

        this.imageCells[0, 1].LabelId.Text = "V1";
        this.imageCells[0, 3].LabelId.Text = "V2";

        this.imageCells[1, 1].LabelId.Text = "V3";
        this.imageCells[1, 3].LabelId.Text = "V4";

        this.imageCells[2, 1].LabelId.Text = "V5";
        this.imageCells[2, 3].LabelId.Text = "V6";

        this.imageCells[3, 1].LabelId.Text = "V7";
        this.imageCells[3, 3].LabelId.Text = "V8";

        this.imageCells[4, 1].LabelId.Text = "V9";
        this.imageCells[4, 3].LabelId.Text = "V10";
    }

    /// <summary>
    /// Called when the main window is closed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Closed(object sender, EventArgs e)
    {
        // Releases the interop server that was initialized in the constructor.
        IntactVisionServerInterop.IntactVisionServer.Release();
    }

    /// <summary>
    /// Groups the four controls of one grid cell so they can be addressed by [row, column].
    /// </summary>
    internal class ImageCell
    {
        public System.Windows.Controls.Image CamImage;
        public TextBlock LabelId;
        public TextBlock LabelInfo;
        public ScrollViewer ScrollViewer;
    }
}
