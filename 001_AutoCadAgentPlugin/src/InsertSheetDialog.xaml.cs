/*
 * Dialog that returns a sheet size chosen either from the SheetSize.StandardSizes list or, on the
 * second tab, from typed width and height. OK_Click sets SelectedSheet and closes with
 * DialogResult true only when the input is valid. Rotation and Scale are read from their text
 * boxes each time they are accessed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// InsertSheetDialog.xaml 的交互逻辑
    /// 标准图纸选择 + 自定义模板 + 图幅参数
    /// </summary>
    public partial class InsertSheetDialog : Window
    {
        public SheetSize SelectedSheet { get; private set; }
        public bool IsLandscape => RadioLandscape.IsChecked == true;
        public double Rotation
        {
            // A value that fails to parse gives 0.
            get { double.TryParse(RotationBox.Text, out double v); return v; }
        }
        public double Scale
        {
            // Unparseable, zero or negative input gives 100, so callers always get a positive
            // scale.
            get { double.TryParse(ScaleBox.Text, out double v); return v > 0 ? v : 100; }
        }

        public InsertSheetDialog()
        {
            InitializeComponent();
            StandardList.ItemsSource = SheetSize.StandardSizes;
            StandardList.SelectedIndex = 0;
        }

        private void StandardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection falls back to an A4 sheet of 210 × 297.
            SelectedSheet = StandardList.SelectedItem as SheetSize ?? new SheetSize("A4", 210, 297);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Tab index 1 is the custom tab; its width and height must both parse and be greater
            // than zero.
            if (MainTab.SelectedIndex == 1) // 自定义模板
            {
                if (double.TryParse(CustomWidth.Text, out double w) &&
                    double.TryParse(CustomHeight.Text, out double h) && w > 0 && h > 0)
                {
                    SelectedSheet = new SheetSize("自定义", w, h);
                }
                else
                {
                    MessageBox.Show("请输入有效的宽度和高度。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else // 标准图纸
            {
                // Overwrites the value set by SelectionChanged, so a missing selection blocks OK
                // here instead of using the A4 fallback.
                SelectedSheet = StandardList.SelectedItem as SheetSize;
                if (SelectedSheet == null)
                {
                    MessageBox.Show("请选择一个图幅。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
