using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIModelStudioWpf
{
    /// <summary>
    /// A framed box holding one image path. It shows the image, or its caption while empty. A
    /// click runs ClickAction with the current path when one is set, and otherwise, if allowed,
    /// lets the user choose an image file.
    /// </summary>
    internal sealed class ImageSlot : Border
    {
        private readonly string _caption;
        private string _path = "";

        /// <summary>Raised after the path has changed, whether by a click or by code.</summary>
        public event EventHandler PathChanged;

        public bool AllowChooseOnClick { get; set; }
        public Action<string> ClickAction { get; set; }

        public ImageSlot(string caption)
        {
            _caption = caption ?? "";
            AllowChooseOnClick = true;
            CornerRadius = new CornerRadius(9);
            BorderThickness = new Thickness(1);
            BorderBrush = MainWindow.EdgeBrush();
            Background = MainWindow.SurfaceBrush();
            ClipToBounds = true;
            Cursor = Cursors.Hand;
            MouseLeftButtonUp += delegate { OnClick(); };
            ShowPath();
        }

        public ImageSlot(string caption, int width, int height) : this(caption)
        {
            Width = width;
            Height = height;
        }

        public string PathValue { get { return _path; } }
        public string Path { get { return _path; } }

        /// <summary>True while the slot shows a loaded image.</summary>
        public bool HasImage { get { return Child is Image; } }

        /// <summary>
        /// Null counts as empty. PathChanged is raised only when the path really changes.
        /// </summary>
        public void SetPath(string path)
        {
            string value = path ?? "";
            if (value == _path) return;
            _path = value;
            ShowPath();
            EventHandler handler = PathChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void ClearPath()
        {
            SetPath("");
        }

        /// <summary>Sets the path only when the file exists.</summary>
        public void TrySetPath(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) SetPath(path);
        }

        private void OnClick()
        {
            if (ClickAction != null)
            {
                ClickAction(_path);
                return;
            }
            if (!AllowChooseOnClick) return;
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif";
            if (dialog.ShowDialog() == true) SetPath(dialog.FileName);
        }

        /// <summary>
        /// The bitmap is read whole at load, so the file is not kept locked. A file that is missing
        /// or cannot be decoded leaves the caption showing.
        /// </summary>
        private void ShowPath()
        {
            if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
            {
                try
                {
                    Child = new Image { Source = MainWindow.LoadFileImage(System.IO.Path.GetFullPath(_path)), Stretch = Stretch.Uniform, Margin = new Thickness(4) };
                    return;
                }
                catch { }
            }
            Child = new TextBlock
            {
                Text = _caption,
                FontSize = 12,
                FontFamily = new FontFamily(FontNames.Ui()),
                Foreground = new SolidColorBrush(Colors.Muted),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4)
            };
        }
    }
}
