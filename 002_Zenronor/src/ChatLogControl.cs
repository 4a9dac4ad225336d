/*
 * Renders one chat message as a WPF flow-document Section: a timestamp, an optional sender label,
 * the tokenized text with links, file or image previews, download progress and action buttons. The
 * constructor builds the layout once through Display, which then fills it by calling
 * UpdateMessageDate, UpdateMessageText and UpdateMessageColors. Later calls to these update
 * methods re-enter Display, which returns true only when the layout already exists, so they do
 * nothing for an empty or just-built entry. The nested ChatEntryHandlers, a ChatEntryBase, runs
 * its button changes on the control's dispatcher and stores each click handler in the WPF button's
 * Tag. Button state (SingleButton, the two request buttons and their paragraph) is shared between
 * the two classes through public fields.
 */
using Zenronor.Messagedata;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;
using static Zenronor.ChatEntryBase;
using static Zenronor.ChatEntryBase.TextToken;
using static Zenronor.ChatEntryBase.TextTokenType;
using Button = System.Windows.Controls.Button;

namespace Zenronor
{

    public class ChatLogControl : Section
    {
        /// <summary>
        /// Created in the constructor; Message and authorType below read through it, so it must be
        /// set before Display runs.
        /// </summary>
        public ChatEntryHandlers @base;

        public enum RequestResult
        {
            Accepted,
            Declined
        }

        public const int MaximumImageHeight = 100; // maximum display height of images in px

        /// <summary>
        /// Inside this class the name Button resolves to the inherited ChatEntryBase.Button (text
        /// plus handler), which is why WPF buttons are written with their full name. Each override
        /// runs its body through Control.Dispatcher.Invoke so the UI elements are touched on the
        /// control's thread; calling Invoke from that thread runs the body directly.
        /// </summary>
        public class ChatEntryHandlers : ChatEntryBase
        {
            public ChatLogControl Control;

            public ChatEntryHandlers(Message message, AuthorType authorType, ChatLogControl control) : base(message, authorType)
            {
                Control = control;
            }

            public override void RemoveButtons() =>
                Control.Dispatcher.Invoke(() =>
                {
                    // The paragraph only exists after SetTwoButtons has run.
                    if (Control.RequestButtonParagraph != null)
                    {
                        Control.Blocks.Remove(Control.RequestButtonParagraph);
                    }
                });

            public override void SetSingleButton(Button button) =>
                Control.Dispatcher.Invoke(() =>
                {
                    if (Control.SingleButton == null)
                    {
                        // Created here if UpdateMessageText has not built one yet; this method
                        // does not insert it into the document.
                        Control.SingleButton = new System.Windows.Controls.Button();
                    }
                    // A null Tag marks a button whose Click is not wired yet, so HandleButtonClick
                    // is attached once per button instance and later calls only swap the handler
                    // stored in Tag.
                    if (Control.SingleButton.Tag == null)
                    {
                        Control.SingleButton.Click += HandleButtonClick;
                    }
                    Control.SingleButton.Tag = button.handler;
                });

            public override void SetTwoButtons(Button first, Button second) =>
                Control.Dispatcher.Invoke(() =>
                {
                    // Drops any earlier accept/decline row so repeated calls leave only one; the
                    // nested Invoke runs inline because this already runs on the dispatcher
                    // thread.
                    RemoveButtons();

                    StackPanel buttonPanel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal
                    };

                    Control.AcceptRequestButton = new System.Windows.Controls.Button
                    {
                        Margin = new Thickness(5),
                        Width = 120,
                        Height = 25,
                        Content = first.text,
                        Tag = first.handler
                    };
                    Control.AcceptRequestButton.Click += HandleButtonClick;
                    buttonPanel.Children.Add(Control.AcceptRequestButton);

                    Control.DeclineRequestButton = new System.Windows.Controls.Button();
                    Control.DeclineRequestButton.Margin = new Thickness(5);
                    Control.DeclineRequestButton.Width = 120;
                    Control.DeclineRequestButton.Height = 25;
                    Control.DeclineRequestButton.Content = second.text;
                    Control.DeclineRequestButton.Tag = second.handler;
                    Control.DeclineRequestButton.Click += HandleButtonClick;
                    buttonPanel.Children.Add(Control.DeclineRequestButton);

                    // The panel sits in its own centered paragraph appended as the last block of
                    // this Section, so RemoveButtons can take the whole row out in one step.
                    Control.RequestButtonParagraph = new Paragraph
                    {
                        Margin = ChatLogControl.zeroMargin,
                        TextAlignment = TextAlignment.Center
                    };
                    Control.RequestButtonParagraph.Inlines.Add(buttonPanel);
                    Control.Blocks.Add(Control.RequestButtonParagraph);
                });

            /// <summary>
            /// Shared click handler for every button wired here: the sender's Tag holds the
            /// ButtonHandler delegate, which is called with this handler object. The text is then
            /// re-rendered so labels and progress show the new state, and the routed event is
            /// marked handled so handlers further up the tree ignore it.
            /// </summary>
            private void HandleButtonClick(object sender, RoutedEventArgs e)
            {
                ((ButtonHandler)((System.Windows.Controls.Button)sender).Tag)(this);
                Control.UpdateMessageText();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Holds the hanging time column for direct chats, the optional direction arrow and
        /// messageSpan; Display sets its left margin.
        /// </summary>
        public Paragraph chatParagraph = new Paragraph()
        {
            Margin = zeroMargin
        };
        /// <summary>
        /// Receives all message content; UpdateMessageText clears and refills it and
        /// UpdateMessageColors sets its Foreground.
        /// </summary>
        public Span messageSpan = new Span();

        /// <summary>
        /// The width is overwritten in Display to match the timestamp column.
        /// </summary>
        public TextBlock timeBlock = new TextBlock()
        {
            Height = 16,
            Width = 60
        };

        private static Thickness zeroMargin = new Thickness(0);

        /// <summary>
        /// Tiny transparent run holding the full date and sender name; as real flow-document text
        /// it is copied along when the chat is selected, while the visible time comes from
        /// timeBlock.
        /// </summary>
        public Run selectablePrefixText = new Run()
        {
            FontSize = 0.01,
            Foreground = new SolidColorBrush(Colors.Transparent)
        };

        /// <summary>
        /// UpdateMessageText may replace SingleButton with a new instance for files and calls, so a
        /// handler stored in its Tag has to be carried over to the new button.
        /// </summary>
        public Button SingleButton;
        public Button AcceptRequestButton;
        public Button DeclineRequestButton;
        public Paragraph RequestButtonParagraph;

        public Setting setting;

        public Message Message => @base.Message;
        public AuthorType authorType => @base.authorType;

        /// <summary>
        /// Display builds the layout here if the message has content; its result is ignored because
        /// the build already runs the update methods.
        /// </summary>
        public ChatLogControl(Setting setting, Message message, AuthorType authorType)
        {
            @base = new ChatEntryHandlers(message, authorType, this);
            this.setting = setting;
            _ = Display(); // ignore return value
        }

        /// <summary>
        /// Returns true only when the blocks already exist, letting callers go on to refresh them.
        /// It returns false for a skipped empty message and also right after the first build; that
        /// build runs the three update methods itself, and their nested calls to Display see the
        /// new blocks and return true.
        /// </summary>
        private bool Display()
        {
            if (Message.Metadata.DisplayText == "")
            {
                // Empty text is still shown for encrypted binary content with AutomaticDownload
                // off (it needs a Download button) and for files. Any other empty message
                // collapses to a near-zero line height and is built on a later call once text is
                // present.
                if (!(Message.Metadata is EncryptedBinaryContent enc && !enc.AutomaticDownload) &&
                    !(Message.Metadata is File))
                {
                    // skip empty messages
                    LineHeight = 0.01;
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    return false;
                }
            }

            if (Blocks.FirstBlock != null)
            {
                // Already displayed.
                return true;
            }

            // Undoes the collapsed line height that an earlier empty pass may have set.
            LineHeight = double.NaN;
            LineStackingStrategy = LineStackingStrategy.MaxHeight;

            // With seconds shown the text starts 60 px in, otherwise 45 px; the time block gets
            // the same width.
            int textStart = setting.ShowSecondsInTimestamp ? 60 : 45;
            chatParagraph.Margin = new Thickness(textStart, 0, 0, 0);
            timeBlock.Width = textStart;

            // Group messages get a separate first paragraph with the time and a yellow rounded
            // sender label, and the text paragraph below keeps its plain left margin.
            if (Message.Receiver is Group)
            {
                Border senderBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 128)),
                    CornerRadius = new CornerRadius()
                    {
                        BottomLeft = 3,
                        BottomRight = 3,
                        TopLeft = 3,
                        TopRight = 3
                    },
                    Child = new TextBlock()
                    {
                        Text = Message.Sender.Name + ":"
                    },
                    Margin = new Thickness(0, 0, 0, -3)
                };
                Paragraph paragraph = new Paragraph()
                {
                    Margin = zeroMargin,
                };
                paragraph.Inlines.Add(timeBlock);
                paragraph.Inlines.Add(senderBorder);
                paragraph.Inlines.Add(selectablePrefixText);
                Blocks.Add(paragraph);
            }
            else
            {
                // The negative indent pulls the first line back into the margin, so the time block
                // and spacer fill it and the text starts at textStart. For 45 px the time block
                // becomes 32 px plus the 13 px spacer.
                chatParagraph.TextIndent = -textStart - 0.5;
                timeBlock.Width -= 13;
                chatParagraph.Inlines.Add(new InlineUIContainer()
                {
                    BaselineAlignment = BaselineAlignment.Top,
                    Child = timeBlock,
                });
                chatParagraph.Inlines.Add(selectablePrefixText);
                chatParagraph.Inlines.Add(new InlineUIContainer() // empty space (for alignment)
                {
                    BaselineAlignment = BaselineAlignment.Top,
                    Child = new TextBlock()
                    {
                        Width = 13
                    }
                });
            }

            // » marks own messages and « every other author type, including system entries.
            if (setting.ShowIncomingOutgoingSymbols)
            {
                chatParagraph.Inlines.Add(new Run() {
                    BaselineAlignment = BaselineAlignment.Top,
                    Text = (authorType == AuthorType.OWN) ?  "» " : "« " });
            }
            chatParagraph.Inlines.Add(messageSpan);

            Blocks.Add(chatParagraph);

            UpdateMessageDate();
            UpdateMessageText();
            UpdateMessageColors();
            return false;
        }

        public void UpdateMessageReceived()
        {
            if(!Display())
            {
                return;
            }
            UpdateMessageColors();
            UpdateMessageDate();
        }

        /// <summary>
        /// True when any setting that Display or UpdateMessageColors reads has changed, so the
        /// entry has to be rebuilt or recolored.
        /// </summary>
        public static bool needsUpdate(Setting old, Setting now) 
            => (old.ShowSecondsInTimestamp != now.ShowSecondsInTimestamp) || (old.ShowIncomingOutgoingSymbols != now.ShowIncomingOutgoingSymbols) || (old.GroupSettings != now.GroupSettings) || (old.OwnColor != now.OwnColor) || (old.OtherColor != now.OtherColor);

        private void UpdateMessageDate()
        {
            DateTime time = Message.Timestamp.LocalDateTime;
            // The timestamp is converted to local time and written with a fixed day.month.year
            // format and a 24-hour clock in brackets, then the sender and a colon.
            selectablePrefixText.Text = time.ToString("[dd.MM.yyyy HH:mm:ss] ") + Message.Sender.Name + ": ";
            timeBlock.Text = Message.GetTimeString(time);
        }

        /// <summary>
        /// Puts SingleButton back into messageSpan after a Clear. The first time, the button has no
        /// parent and Span.Inlines.Add wraps it in a new InlineUIContainer. Afterwards the old
        /// container still holds it, and a UIElement can have only one parent, so that container is
        /// re-added instead.
        /// </summary>
        private void AddSingleButton()
        {
            if (SingleButton == null)
            {
                SingleButton = new Button();
            }
            if (SingleButton.Parent == null)
            {
                messageSpan.Inlines.Add(SingleButton);
            }
            else
            {
                messageSpan.Inlines.Add((InlineUIContainer)SingleButton.Parent);
            }
        }

        /// <summary>
        /// Rebuilds messageSpan from scratch in a fixed order: download state, file or image,
        /// tokenized text, then a Join button for active group calls.
        /// </summary>
        public void UpdateMessageText()
        {
            if (!Display())
            {
                return;
            }
            messageSpan.Inlines.Clear();

            if (Message.Metadata is EncryptedBinaryContent enc)
            {
                // Uses the real byte count once Data is present, otherwise the declared Length.
                long size = enc.Data?.Length ?? enc.Length;
                // A non-negative DownloadProgress means a download is running; the bar spans 0 to
                // enc.Length, so 300 of 1200 bytes shows a quarter filled.
                if (enc.DownloadProgress >= 0)
                {
                    messageSpan.Inlines.Add((enc is EncryptedFileContent efc) ? "Downloading file " + efc.FileName + "\n" : "Downloading image\n");
                    ProgressBar progressBar = new ProgressBar
                    {
                        Width = 70,
                        Height = 16,
                        Minimum = 0,
                        Maximum = enc.Length,
                        Value = enc.DownloadProgress
                    };
                    // Only the label is set here; the click action is the handler that
                    // SetSingleButton stores in the Tag.
                    AddSingleButton();
                    SingleButton.Content = "Abort";
                    messageSpan.Inlines.Add(" ");
                    messageSpan.Inlines.Add(progressBar);
                    messageSpan.Inlines.Add(" " + DisplaySize(enc.DownloadProgress, size) + " / " + DisplaySize(size, -1));
                }
                else
                {
                    messageSpan.Inlines.Add((enc is EncryptedFileContent efc) ? "File offered: " + efc.FileName + " (" + DisplaySize(size, -1) + ")\n" : "Image offered: (" + DisplaySize(size, -1) + ")\n");
                    AddSingleButton();
                    // Negative progress means no download is running; the sender-abort value
                    // switches the label to a retry.
                    if (enc.DownloadProgress == EncryptedBinaryContent.DOWNLOAD_PROGRESS_SENDER_ABORT)
                    {
                        messageSpan.Inlines.Add(" - aborted by sender");
                        SingleButton.Content = "Retry download";
                    }
                    else
                    {
                        SingleButton.Content = "Download";
                    }
                }
            }

            File file = Message.Metadata as File;
            if (file != null)
            {
                BitmapSource image = null;
                // Empty data skips decoding, and any exception from the converter is swallowed so
                // data that cannot be decoded falls back to the plain file line.
                if (file.FileData.Length != 0)
                {
                  try
                  {
                    image = (BitmapSource)new ImageSourceConverter().ConvertFrom(file.FileData);
                  }
                  catch
                  {
                      // fall through
                  }
                }
                if (image == null)
                {
                    messageSpan.Inlines.Add("File " + ((authorType == AuthorType.OWN) ? "sent" : "received") + ": " + File.GetFilename(file.FilePath) + "\n");

                    // A new button is made on every re-render, so this Click is attached once per
                    // instance.
                    SingleButton = new Button()
                    {
                        Content = "Open file location"
                    };
                    SingleButton.Click += (btn, args) =>
                    {
                        Process.Start("explorer.exe", "/select, \"" + file.FilePath + "\"");
                    };
                    messageSpan.Inlines.Add(SingleButton);
                }
                else
                {
                    // MaxHeight is capped at MaximumImageHeight but never above the image's own
                    // height, so small images are not enlarged and a 400 px tall image shows at
                    // 100 px.
                    Image labelImage = new Image()
                    {
                        MinHeight = 10,
                        MinWidth = 10,
#pragma warning disable IDE0004 // Redundant type conversion
                        MaxHeight = Math.Min(MaximumImageHeight, image.Height),
                        MaxWidth = image.Width,
#pragma warning restore IDE0004 // Redundant type conversion
                        Cursor = Cursors.Hand
                    };
                    // Set through WpfAnimatedGif so animated images play their frames.
                    ImageBehavior.SetAnimatedSource(labelImage, image);

                    Button view = new Button()
                    {
                        Content = labelImage,
                        BorderThickness = zeroMargin,
                        ContextMenu = new ContextMenu
                        {
                            Items = {
                              new MenuItem
                              {
                                  // The disabled first item shows the file name as a label and is
                                  // hidden for files sent as images. The View and Open handlers
                                  // below look items up by index 1 and 2, so this order must stay.
                                  Header = File.GetFilename(file.FilePath),
                                  IsEnabled = false,
                                  Visibility = file.SentAsImage ? Visibility.Collapsed : Visibility.Visible,
                              },
                              new MenuItem
                              {
                                  Header = "View",
                              },
                              new MenuItem
                              {
                                  Header = "Open in Explorer",
                              }
                            }
                        }
                    };
                    view.Click += (btn, args) =>
                    {
                        Process.Start(file.FilePath);
                    };
                    ((MenuItem)view.ContextMenu.Items.GetItemAt(1)).Click += (btn, args) => {
                        Process.Start(file.FilePath);
                    };
                    ((MenuItem)view.ContextMenu.Items.GetItemAt(2)).Click += (btn, args) => {
                        Process.Start("explorer.exe", "/select, \"" + file.FilePath + "\"");
                    };
                    messageSpan.Inlines.Add(view);
                }
            }


            // The display text is rendered below any file or download block.
            string text = Message.Metadata.DisplayText;

            // A null token list falls back to one plain run of the whole text; token types other
            // than BARE and LINK add nothing.
            List<TextToken> tokens = TokenizeMessage(text);
            if (tokens != null)
            {
                foreach (TextToken token in tokens)
                {
                    switch (token.type)
                    {
                        case BARE:
                            messageSpan.Inlines.Add(new Run(token.text));
                            break;

                        case LINK:
                            // The shown text is token.text while the target comes from token.info,
                            // so the two can differ; IsBrowsableLink checks the target before
                            // anything is started.
                            Hyperlink link = new Hyperlink(new Run(token.text))
                            {
                                NavigateUri = new Uri(token.info)
                            };
                            link.RequestNavigate += (sender, args) =>
                            {
                                Uri target = args.Uri;
                                if (IsBrowsableLink(target))
                                {
                                    Process.Start(target.AbsoluteUri);
                                }
                                // Marked handled even when the scheme is refused, so nothing else
                                // acts on the navigation.
                                args.Handled = true;
                            };
                            messageSpan.Inlines.Add(link);
                            break;
                    }
                }
            }
            else
            {
                messageSpan.Inlines.Add(new Run(text));
            }


            // Replacing the brush forces full alpha and also resets the 0.7 opacity that
            // UpdateMessageColors gives messages with a negative id, so the entry turns solid once
            // MessageId is non-negative.
            if (Message.MessageId >= 0)
            {
                Color c = ((SolidColorBrush)messageSpan.Foreground).Color;
                c.A = 255;
                messageSpan.Foreground = new SolidColorBrush(c);
            }

            // The handler in the old SingleButton's Tag is read before the button is replaced,
            // then attached to the new one through SetSingleButton, so the Join action survives
            // re-rendering. Without a stored handler the Join button has no click action.
            if ((Message.Metadata is CallInfo details) && (details.state == CallInfo.State.ACTIVE) && (details.Target is Group))
            {
                ChatEntryBase.Button button = new ChatEntryBase.Button()
                {
                    text = "Join",
                    handler = (SingleButton?.Tag as ButtonHandler)
                };
                SingleButton = new Button()
                {
                    Content = "Join",
                    Margin = new Thickness(8, 0, 0, 0)
                };
                if (button.handler != null)
                {
                    @base.SetSingleButton(button);
                }
                messageSpan.Inlines.Add(SingleButton);
            }
        }

        /// <summary>
        /// Accepts only absolute http, https and mailto URIs; null, relative or other schemes are
        /// not passed to Process.Start.
        /// </summary>
        private static bool IsBrowsableLink(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);
        }

        /// <summary>
        /// Colours are parsed from the setting strings on every call; red is the fallback for own
        /// and direct messages and blue for group messages when conversion yields null. Own
        /// messages with a negative MessageId are drawn at 0.7 opacity.
        /// </summary>
        public void UpdateMessageColors()
        {
            if (!Display())
            {
                return;
            }

            switch (authorType)
            {
                case AuthorType.SYSTEM:
                    messageSpan.Foreground = new SolidColorBrush(Colors.Black);
                    break;

                case AuthorType.OWN:
                    messageSpan.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(setting.OwnColor) ?? Colors.Red));
                    messageSpan.Foreground.Opacity = (Message.MessageId < 0) ? 0.7 : 1;
                    break;

                case AuthorType.OTHER:
                    if (Message.Receiver is Group group)
                    {
                        // Other senders in a group get the colour that the group's settings assign
                        // to that sender.
                        messageSpan.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(setting.GetGroupSetting(group).GetMessageColor(Message.Sender)) ?? Colors.Blue));
                    }
                    else
                    {
                        messageSpan.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(setting.OtherColor) ?? Colors.Red));
                    }
                    break;
            }
        }
    }
}
