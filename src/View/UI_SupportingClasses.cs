/*
 * Shows modal themed message and yes/no dialogs for the WPF application, falling back to the stock
 * MessageBox when no Application instance exists. Calls from other threads are re-run
 * synchronously on the UI dispatcher, so the caller blocks until the user closes the dialog. The
 * static class chooses an owner window and builds a ThemedMessageWindow. That window creates its
 * whole visual tree in code: a borderless, fixed-width shell with a custom title bar, a scrolling
 * message and either one confirm button or a no/yes pair, and it can be dragged by the mouse.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GUI.View
{
    public static class ThemedMessageBox
    {
        /// <summary>
        /// The title used whenever a caller does not pass one.
        /// </summary>
        private const string DefaultTitle = "LZR 설정 콘솔";

        /// <summary>
        /// Without an Application the fallback shows only the message, and the title argument is
        /// ignored. The call returns only after the dialog closes, because ShowDialog is modal.
        /// </summary>
        public static void Show(string message, string title = DefaultTitle)
        {
            if (Application.Current == null)
            {
                MessageBox.Show(message);
                return;
            }

            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Dispatcher.Invoke is synchronous, so this thread waits while the re-entered call
                // runs on the UI thread.
                Application.Current.Dispatcher.Invoke(() => Show(message, title));
                return;
            }

            var dialog = CreateDialog(message, title, isQuestion: false);
            dialog.ShowDialog();
        }

        public static bool ShowQuestion(string message, string title = DefaultTitle)
        {
            if (Application.Current == null)
            {
                // The fallback returns true only for a Yes answer. Any other result maps to false.
                return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            }

            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke hands back the bool returned by the re-entered call on the UI thread.
                return Application.Current.Dispatcher.Invoke(() => ShowQuestion(message, title));
            }

            var dialog = CreateDialog(message, title, isQuestion: true);
            // ShowDialog returns bool?, and both false and null map to false, so only the yes
            // button yields true.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Chooses an owner window: the first window that is both active and visible, otherwise the
        /// main window if it is visible. With an owner the dialog centers on it. Without one it
        /// keeps the CenterScreen setting from its constructor.
        /// </summary>
        private static ThemedMessageWindow CreateDialog(string message, string title, bool isQuestion)
        {
            var owner = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(window => window.IsActive && window.IsVisible);
            if (owner == null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                owner = Application.Current.MainWindow;
            }

            var dialog = new ThemedMessageWindow(message, title, isQuestion);
            // The reference check keeps the new dialog from being assigned as its own owner.
            if (owner != null && !ReferenceEquals(owner, dialog))
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            return dialog;
        }
    }

    /// <summary>
    /// A borderless dialog window whose content is built entirely in code. The isQuestion flag
    /// chooses between the two-button and one-button layouts and how the close button ends the
    /// dialog.
    /// </summary>
    internal sealed class ThemedMessageWindow : Window
    {
        private const double DialogWidth = 420;
        private readonly bool isQuestion;

        /// <summary>
        /// The width is locked at 420 through equal Min and Max values. The height follows the
        /// content between 190 and 420, with MaxHeight reusing the width constant. WindowStyle None
        /// removes the system title bar, so the drawn title bar and the mouse-drag handler stand in
        /// for it.
        /// </summary>
        public ThemedMessageWindow(string message, string title, bool isQuestion = false)
        {
            this.isQuestion = isQuestion;
            Title = title;
            Width = DialogWidth;
            MinWidth = DialogWidth;
            MaxWidth = DialogWidth;
            MinHeight = 190;
            MaxHeight = DialogWidth;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x05, 0x08, 0x0C));
            FontFamily = new FontFamily("Malgun Gothic");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            MouseLeftButtonDown += OnMouseLeftButtonDown;

            // The content is built last because BuildContent and its button handlers read
            // isQuestion, which is set at the top of the constructor.
            Content = BuildContent(message, title);
        }

        /// <summary>
        /// Builds an outer bordered grid with a fixed 48-unit title row and an auto-height body
        /// row. The body holds a rounded panel that stacks the scrolling message above the button
        /// area.
        /// </summary>
        private UIElement BuildContent(string message, string title)
        {
            Brush panel = new SolidColorBrush(Color.FromRgb(0x05, 0x08, 0x0C));
            Brush chrome = new SolidColorBrush(Color.FromRgb(0x0A, 0x0F, 0x16));
            Brush field = new SolidColorBrush(Color.FromRgb(0x07, 0x0B, 0x10));
            Brush stroke = new SolidColorBrush(Color.FromRgb(0x22, 0x30, 0x44));
            Brush accent = new SolidColorBrush(Color.FromRgb(0x25, 0xD0, 0xC7));
            Brush textPrimary = new SolidColorBrush(Color.FromRgb(0xF7, 0xFA, 0xFC));
            Brush textSecondary = new SolidColorBrush(Color.FromRgb(0x93, 0xA4, 0xB8));

            var shell = new Border
            {
                Background = panel,
                BorderBrush = stroke,
                BorderThickness = new Thickness(1)
            };

            var shellGrid = new Grid();
            shellGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            shellGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.Child = shellGrid;

            var titleBar = new Border
            {
                Background = chrome,
                BorderBrush = stroke,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            Grid.SetRow(titleBar, 0);
            shellGrid.Children.Add(titleBar);

            var titleGrid = new Grid
            {
                Margin = new Thickness(18, 0, 12, 0)
            };
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleBar.Child = titleGrid;

            var titleText = new TextBlock
            {
                Text = title,
                Foreground = textPrimary,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            titleGrid.Children.Add(titleText);

            var closeButton = CreateTextButton("x", field, stroke, textSecondary);
            closeButton.Width = 30;
            closeButton.Height = 30;
            // In question mode, setting DialogResult to false closes the modal dialog and makes
            // ShowQuestion return false. In message mode the window simply closes.
            closeButton.Click += (s, e) =>
            {
                if (isQuestion)
                {
                    DialogResult = false;
                    return;
                }

                Close();
            };
            Grid.SetColumn(closeButton, 1);
            titleGrid.Children.Add(closeButton);

            var messagePanel = new Border
            {
                Margin = new Thickness(18),
                Padding = new Thickness(16),
                Background = new LinearGradientBrush(Color.FromRgb(0x11, 0x1A, 0x24), Color.FromRgb(0x0B, 0x11, 0x18), 45),
                BorderBrush = stroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            Grid.SetRow(messagePanel, 1);
            shellGrid.Children.Add(messagePanel);

            var messageStack = new Grid();
            messageStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            messageStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            messagePanel.Child = messageStack;

            // The 190-unit cap makes long messages scroll inside the panel rather than grow the
            // window past its MaxHeight. Disabling horizontal scrolling forces the text to wrap to
            // the fixed width.
            var messageScrollViewer = new ScrollViewer
            {
                MaxHeight = 190,
                Margin = new Thickness(0, 0, 0, 14),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false
            };

            var messageText = new TextBlock
            {
                Text = message ?? string.Empty,
                Foreground = textPrimary,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            messageScrollViewer.Content = messageText;
            messageStack.Children.Add(messageScrollViewer);

            // Question dialogs get the no/yes pair, and message dialogs get a single confirm
            // button. Either one goes in the second row, below the message.
            var buttonContent = isQuestion
                ? CreateQuestionButtons(field, stroke, accent, textPrimary)
                : CreateOkButton(accent);
            Grid.SetRow(buttonContent, 1);
            messageStack.Children.Add(buttonContent);

            return shell;
        }

        /// <summary>
        /// Places the no button before the yes button, aligned to the right. Each button closes the
        /// modal dialog by assigning DialogResult, which ShowQuestion reads as false or true.
        /// </summary>
        private UIElement CreateQuestionButtons(Brush field, Brush stroke, Brush accent, Brush textPrimary)
        {
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var noButton = CreateTextButton("아니오", field, stroke, textPrimary);
            noButton.Width = 88;
            noButton.Height = 36;
            noButton.Margin = new Thickness(0, 0, 8, 0);
            noButton.Click += (s, e) => DialogResult = false;
            buttonPanel.Children.Add(noButton);

            var yesButton = CreateTextButton("예", CreateAccentBrush(), accent, Brushes.White);
            yesButton.Width = 88;
            yesButton.Height = 36;
            yesButton.Click += (s, e) => DialogResult = true;
            buttonPanel.Children.Add(yesButton);

            return buttonPanel;
        }

        /// <summary>
        /// The confirm button only closes the window and leaves DialogResult unset, which Show does
        /// not read.
        /// </summary>
        private UIElement CreateOkButton(Brush accent)
        {
            var okButton = CreateTextButton("확인", CreateAccentBrush(), accent, Brushes.White);
            okButton.Width = 104;
            okButton.Height = 36;
            okButton.HorizontalAlignment = HorizontalAlignment.Right;
            okButton.Click += (s, e) => Close();
            return okButton;
        }

        /// <summary>
        /// Returns a new gradient on every call, so each button gets its own brush instance.
        /// </summary>
        private static Brush CreateAccentBrush()
        {
            return new LinearGradientBrush(Color.FromRgb(0x35, 0xDA, 0xD0), Color.FromRgb(0x0E, 0x8F, 0x89), 45);
        }

        /// <summary>
        /// Replaces the default Button template with a Border that has 7-unit corners and a
        /// centered ContentPresenter. The Border takes its background, border brush and thickness
        /// from the button through template bindings, so the colors passed here show through. The
        /// template defines no triggers.
        /// </summary>
        private static Button CreateTextButton(string text, Brush background, Brush border, Brush foreground)
        {
            var button = new Button
            {
                Content = text,
                Background = background,
                BorderBrush = border,
                Foreground = foreground,
                BorderThickness = new Thickness(1),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Padding = new Thickness(12, 0, 12, 0)
            };

            var chromeFactory = new FrameworkElementFactory(typeof(Border));
            // The name lets the template's root Border be found by name within the template.
            chromeFactory.Name = "Chrome";
            chromeFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            chromeFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            chromeFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            chromeFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            chromeFactory.AppendChild(contentPresenter);

            var template = new ControlTemplate(typeof(Button))
            {
                VisualTree = chromeFactory
            };
            button.Template = template;

            return button;
        }

        /// <summary>
        /// Lets the user move the borderless window by pressing anywhere the buttons do not handle.
        /// The Pressed check matters because DragMove throws when the left button is not down.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
