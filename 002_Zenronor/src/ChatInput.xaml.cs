/*
 * Runs the chat input area: Enter in the message box sends its text through the shared InputBase,
 * and pasted or dropped bitmaps and files are either sent at once or shown in a preview panel
 * first. Paste and drag-drop share one routine that, with verifyOnly set, only reports whether the
 * data would be accepted. While a preview is open, the text box is swapped for a panel and the
 * main window's Enter and Escape keys submit or cancel it until EndPreview removes that listener.
 * ResizeBottom caps the bottom area's height on load and on every size change.
 */
using NAudio.Wave;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

using System.IO;
using System.Security.Cryptography;
using WpfAnimatedGif;
using Zenronor.Properties;

namespace Zenronor
{
    public partial class ChatInput : UserControl
    {
        /// <summary>
        /// Holds the chat state and does the actual sending; created in the constructor, and
        /// ActiveChat reads and writes through it.
        /// </summary>
        public InputBase @base;

        public ChatObject ActiveChat
        {
            get
            {
                return @base.ActiveChat;
            }
            set
            {
                // Setting the chat moves keyboard focus into the message box so typing can start
                // at once.
                @base.ActiveChat = value;
                ChatMessageBox.Focus();
            }
        }

        public bool AutoSendScreenshots;

        public ChatInput()
        {
            InitializeComponent();
            @base = new InputBase();

            // Registered as preview handlers so the check runs before the TextBox handles paste
            // itself; marking the event handled there keeps image and file data from being pasted
            // as text.
            CommandManager.AddPreviewCanExecuteHandler(ChatMessageBox, ChatMessageBox_PreviewCanExecute);
            CommandManager.AddPreviewExecutedHandler(ChatMessageBox, ChatMessageBox_PreviewExecuted);
        }

        void ChatMessageBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only data the control can take gets the Copy effect; anything else is left to the
            // default drag handling.
            if (ChatMessageBoxIsDataObjectAllowed(e.Data))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        void ChatMessageBox_PreviewDrop(object sender, DragEventArgs e)
        {
            if (ChatMessageBoxHandleDataObject(e.Data))
            {
                e.Handled = true;
            }

        }

        void ChatMessageBox_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is enabled even when the clipboard holds no text, as long as it has a bitmap
            // or file list that would be accepted; otherwise the TextBox keeps its own answer.
            if (e.Command == ApplicationCommands.Paste && ChatMessageBoxIsDataObjectAllowed(Clipboard.GetDataObject()))
            {
                e.CanExecute = true;
                e.Handled = true;
            }
        }

        void ChatMessageBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // When this returns false, for example for plain text, the event is left unhandled and
            // the TextBox pastes normally.
            if (e.Command == ApplicationCommands.Paste && ChatMessageBoxHandleDataObject(Clipboard.GetDataObject()))
            {
                e.Handled = true;
            }
        }

        bool ChatMessageBoxIsDataObjectAllowed(IDataObject dataObject)
        {
            return ChatMessageBoxHandleDataObject(dataObject, true);
        }

        /// <summary>
        /// Returns true when input is allowed and the data has a bitmap or a file list; the bitmap
        /// is checked first, so data carrying both is treated as an image. With verifyOnly true
        /// nothing is read or sent.
        /// </summary>
        bool ChatMessageBoxHandleDataObject(IDataObject dataObject, bool verifyOnly=false)
        {
            var formats = dataObject.GetFormats();
            if (!@base.InputAllowed)
            {
                return false;
            }
            if (formats.Contains(DataFormats.Bitmap))
            {
                if (!verifyOnly)
                {
                    var image = (BitmapSource)dataObject.GetData(DataFormats.Bitmap, true);
                    if (AutoSendScreenshots)
                    {
                        SendImage(image);
                    }
                    else
                    {
                        PreviewImage(image);
                    }
                }
                return true;
            }
            else if (formats.Contains(DataFormats.FileDrop))
            {
                if (!verifyOnly)
                {
                    var files = (string[])dataObject.GetData(DataFormats.FileDrop, true);
                    // PreviewFiles returns true only when every file loaded as an image and
                    // AutoSendScreenshots is on; otherwise the preview opens and sending waits for
                    // SubmitPreview.
                    if (PreviewFiles(files))
                    {
                        @base.SendFile(files);
                    }
                }
                return true;
            }
            return false;
        }

        void SendImage(BitmapSource bitmapSource)
        {
            byte[] data;
            // Whatever the source format, the bytes handed to InputBase are a JPEG at quality 100.
            var encoder = new JpegBitmapEncoder { QualityLevel = 100 };
            using (var outStream = new MemoryStream())
            {
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(outStream);
                data = outStream.ToArray();
            }
            @base.SendImage(data);
        }

        void InitPreview()
        {
            ChatMessageBox.Visibility = Visibility.Collapsed;
            ChatInfoPreviewPanel.Visibility = Visibility.Visible;
            // Listening on the main window lets Enter and Escape work wherever focus sits;
            // EndPreview must remove it again or each new preview would add another handler.
            Application.Current.MainWindow.KeyDown += ChatInfoPreview_KeyDown;
        }

        void EndPreview()
        {
            Application.Current.MainWindow.KeyDown -= ChatInfoPreview_KeyDown;
            ChatInfoPreviewPanel.Visibility = Visibility.Collapsed;
            // Both the image and the file list are hidden so the next preview shows only the part
            // it turns on, which SubmitPreview relies on to choose what to send.
            ChatInfoPreviewImage.Visibility = Visibility.Collapsed;
            ChatInfoPreviewFilesScrollViewer.Visibility = Visibility.Collapsed;
            ChatMessageBox.Visibility = Visibility.Visible;
            ChatMessageBox.Focus();
        }

        void PreviewImage(BitmapSource bitmapSource)
        {
            InitPreview();
            // BitmapImage and BitmapFrame go through WpfAnimatedGif so animated images play; other
            // sources are shown as a still image.
            if (bitmapSource is BitmapImage || bitmapSource is BitmapFrame)
            {
                ImageBehavior.SetAnimatedSource(ChatInfoPreviewImage, bitmapSource);
            }
            else
            {
                ChatInfoPreviewImage.Source = bitmapSource;
            }
            ChatInfoPreviewImage.Visibility = Visibility.Visible;
            // Limiting MaxWidth to the pixel width keeps the preview from being scaled above its
            // native size.
            ChatInfoPreviewImage.MaxWidth = bitmapSource.PixelWidth;
            ChatInfoPreviewImage.Focus();
        }

        bool PreviewFiles(string[] files)
        {
            bool allFilesAreImages = true;

            // The Tag keeps the paths so SubmitPreview can send the same files later.
            ChatInfoPreviewFilesPanel.Tag = files;
            ChatInfoPreviewFilesPanel.Children.Clear();
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                if (!fileInfo.Exists)
                {
                    // A missing file returns false before the preview opens, so nothing is sent or
                    // shown.
                    return false;
                } else if (fileInfo.Length < 5000000)
                {
                    try
                    {
                        var image = new BitmapImage(new Uri(file, UriKind.Absolute));
                        var control = new System.Windows.Controls.Image { MaxWidth = image.PixelWidth };
                        ImageBehavior.SetAnimatedSource(control, image);
                        ChatInfoPreviewFilesPanel.Children.Add(control);
                    } catch
                    {
                        // A file that fails to load as a bitmap counts as a non-image but is still
                        // listed.
                        allFilesAreImages = false;
                    }
                } else
                {
                    allFilesAreImages = false;
                }
                ChatInfoPreviewFilesPanel.Children.Add(new Label { Content = file + " (" + ChatEntryBase.DisplaySize(fileInfo.Length, -1) + ")" });
            }
            
            // For example, two small PNGs with AutoSendScreenshots on return true and the caller
            // sends them without a preview; one text file among them opens the preview instead.
            if (allFilesAreImages && AutoSendScreenshots)
            {
                return true;
            } else
            {
                InitPreview();
                ChatInfoPreviewFilesScrollViewer.Visibility = Visibility.Visible;
                ResizeBottom();
                ChatInfoPreviewFilesPanel.Focus();
                return false;
            }
        }

        void SubmitPreview()
        {
            // The image preview is checked first, so it decides what is sent when it is visible.
            if (ChatInfoPreviewImage.Visibility == Visibility.Visible)
            {
                SendImage((BitmapSource)ChatInfoPreviewImage.Source);
            }
            else if (ChatInfoPreviewFilesPanel.Visibility == Visibility.Visible)
            {
                @base.SendFile((string[])ChatInfoPreviewFilesPanel.Tag);
            }
            EndPreview();
        }

        void ChatInfoPreview_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SubmitPreview();
            } else if (e.Key == Key.Escape)
            {
                EndPreview();
            }
        }

        void ChatInfoPreviewAbortButton_Click(object sender, RoutedEventArgs e)
        {
            EndPreview();
        }

        private void ChatInfoPreviewSendButton_Click(object sender, RoutedEventArgs e)
        {
            SubmitPreview();
        }

        void ResizeBottom()
        {
            // Height is the smaller of ActualHeight minus 50 and 60% of ActualHeight, but never
            // below 37: 500 gives min(450, 300) = 300, while 60 gives min(10, 36) = 10, raised to
            // 37.
            double maxHeight = Math.Max(37, Math.Min(ActualHeight - 50, ActualHeight * 0.6));
            ChatBottomGrid.MaxHeight = maxHeight;
            foreach (var child in ChatInfoPreviewFilesPanel.Children)
            {
                var image = child as System.Windows.Controls.Image;
                if (image != null)
                {
                    // Images get 50 less than the area so their labels still fit, again floored at
                    // 37; an area of 300 gives 250.
                    image.MaxHeight = Math.Max(37, maxHeight - 50);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reloading while a preview is open adds back the window listener that Unloaded
            // removed.
            if (ChatInfoPreviewPanel.Visibility == Visibility.Visible)
            {
                Application.Current.MainWindow.KeyDown += ChatInfoPreview_KeyDown;
            }

            ResizeBottom();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removed on unload so the main window stops calling into a control that is no longer
            // shown.
            Application.Current.MainWindow.KeyDown -= ChatInfoPreview_KeyDown;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeBottom();
        }

        void ChatMessageBox_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = (TextBox)sender;
            // Shift+Enter is not caught here and is left for the text box.
            if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                // Whitespace-only text is neither sent nor cleared, but Enter is still marked
                // handled so the text box does not act on it.
                if (!string.IsNullOrWhiteSpace(textBox.Text))
                {
                    @base.SendText(ChatMessageBox.Text);
                    ChatMessageBox.Clear();
                }
                e.Handled = true;
            }
        }
    }
}
