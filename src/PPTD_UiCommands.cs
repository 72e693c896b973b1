/*
 * Builds and drives a modeless AutoCAD palette window for listing point coordinates and segment
 * lengths: a settings block that writes into PPTDUserConfig, two tabs of command buttons that send
 * command strings to the active drawing, an editable preview table fed by PPTDPreviewStore, and a
 * licence panel backed by PPTDLicense. All state lives in static fields, so one window and one row
 * selection are shared by every call. Data flows from the drawing into PPTDPreviewStore. Its
 * DataChanged event, or an explicit call after each drawing edit, rebuilds the whole preview table
 * from scratch. Drawing edits go through PPTD_Impl inside a document lock, and most actions pass a
 * licence gate before they touch the drawing.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using MessageBox = System.Windows.Forms.MessageBox;

#endregion

namespace OBRENIX
{
    /// <summary>
    /// Holds the AutoCAD command that opens the palette, plus the static builders and handlers
    /// behind it. AutoCAD may create instances to run the command method, but every field is
    /// static, so the window, the preview host and the selection survive across those instances.
    /// </summary>
    public class PptdUiCommands
    {
        /// <summary>
        /// Win32 call used with SetForegroundWindow to hand keyboard focus back to the AutoCAD main
        /// window before text is sent to its command line or a selection is made.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// Brings the AutoCAD main window to the front so that the command string or implied
        /// selection that follows acts on it and not on the palette.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The single palette window. It is null before the first PPTD call and again after the
        /// window closes, because the Closed handler resets it. The many `_win?.` calls depend on
        /// that.
        /// </summary>
        private static Window _win;
        /// <summary>
        /// Container that RefreshPreviewSection empties and refills. It stays null until
        /// BuildPreviewSection runs, and until then refreshes return early.
        /// </summary>
        private static Grid _previewContentHost;
        /// <summary>
        /// Shows either the days left or an activated/expired status. RefreshLicenseUi rewrites its
        /// text and colour.
        /// </summary>
        private static TextBlock _licDaysText;
        private static TextBlock _licModeText;
        /// <summary>
        /// Read-only box filled with PPTDLicense.GetMachineId(). The copy button puts its text on
        /// the clipboard.
        /// </summary>
        private static TextBox _licMachineIdBox;
        /// <summary>
        /// Key entered by the user. It is passed unchanged to PPTDLicense.TryActivate and cleared
        /// only after a successful activation.
        /// </summary>
        private static TextBox _licKeyBox;
        private static Button _licCopyBtn;
        private static Button _licActivateBtn;
        private static Border _licensePanelRoot;
        /// <summary>
        /// Row ids of the preview table that the user has selected. The comparison ignores case, so
        /// "r1" and "R1" count as the same row. Ids of rows that no longer exist are pruned on each
        /// refresh.
        /// </summary>
        private static readonly HashSet<string> _selectedRowIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The PPTD command. If the palette is already visible, it only brings it forward.
        /// Otherwise it refreshes the licence state, subscribes to store changes exactly once, and
        /// builds and shows a new modeless window so the drawing stays usable while it is open.
        /// </summary>
        [CommandMethod("PPTD")]
        public void PPTD_Show()
        {
            if (_win != null && _win.IsVisible)
            {
                _win.Activate();
                return;
            }

            // Runs before the window is built, so BuildLicenseSection reads a licence state that
            // has already been updated.
            PPTDLicense.TouchOnLoad();

            // Removing the handler before adding it keeps a single subscription even if PPTD runs
            // again after the window was hidden but not closed. Without this, each call would add
            // one more refresh per change.
            PPTDPreviewStore.DataChanged -= OnPreviewStoreChanged;
            PPTDPreviewStore.DataChanged += OnPreviewStoreChanged;

            // Assigned before showing because the builders and handlers reach the window through
            // this static field.
            _win = BuildPptdWindow();
            Application.ShowModelessWindow(_win);
        }

        /// <summary>
        /// Lets the user pick points into the current session. The palette is hidden during the
        /// pick loop so it does not cover the drawing, and the preview is rebuilt afterwards.
        /// </summary>
        private static void AddPointByPickingOnDrawing()
        {
            // Stops here when the licence is neither permanent nor has days left.
            // EnsureLicenseValidForUse has already shown its message by then.
            if (!EnsureLicenseValidForUse())
                return;

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // The window is hidden, not closed. Closing would fire the Closed handler,
                // unsubscribe from the store and null the field.
                _win?.Hide();
                try
                {
                    // The lock is needed because this code runs from a modeless window's click
                    // handler, outside any AutoCAD command context, and PPTD_Impl writes to the
                    // database.
                    using (doc.LockDocument())
                    {
                        PPTD_Impl.InsertPointByPickLoop(doc);
                    }
                }
                finally
                {
                    // In the finally block so the palette comes back even when the pick loop
                    // throws or is cancelled. The exception still reaches the outer catch, which
                    // skips the refresh and shows the error.
                    _win?.Show();
                    _win?.Activate();
                }

                RefreshPreviewSection();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Thêm điểm thất bại:\n" + ex.Message, "PPTD");
            }
        }

        /// <summary>
        /// Lets the user pick an existing entity in the drawing so that its session becomes the one
        /// the preview shows. It uses the same hide, lock, restore and refresh sequence as point
        /// picking.
        /// </summary>
        private static void SelectExistingSessionFromDrawing()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                _win?.Hide();
                try
                {
                    using (doc.LockDocument())
                    {
                        PPTD_Impl.SelectSessionFromEntity(doc);
                    }
                }
                finally
                {
                    _win?.Show();
                    _win?.Activate();
                }

                RefreshPreviewSection();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Chọn đối tượng thất bại:\n" + ex.Message, "PPTD");
            }
        }

        /// <summary>
        /// Writes the current licence state into the panel. The checks run in this order:
        /// permanent, then yearly, then trial, with anything else shown as expired. For example, a
        /// yearly licence with DaysLeft() = 30 shows "Còn lại: 30 ngày".
        /// </summary>
        private static void RefreshLicenseUi()
        {
            // The machine id is filled even when the two status text blocks are missing. Those are
            // checked separately below.
            if (_licMachineIdBox != null)
            {
                _licMachineIdBox.Text = PPTDLicense.GetMachineId();
            }

            PPTDLicense.LicenseType type = PPTDLicense.GetLicenseType();
            // Returns before touching the status texts when the panel has not been built yet.
            // EnsureLicenseValidForUse can call this before the window exists.
            if (_licDaysText == null || _licModeText == null) return;

            if (type == PPTDLicense.LicenseType.Permanent)
            {
                _licDaysText.Text = "Đã kích hoạt";
                _licDaysText.Foreground = BrushFromHex("#10B981");
                _licModeText.Text = "Chế độ: Vĩnh viễn";
                _licModeText.Foreground = BrushFromHex("#E5E7EB");
                return;
            }

            if (type == PPTDLicense.LicenseType.Year1)
            {
                int days = PPTDLicense.DaysLeft();
                // The invariant culture keeps the day count free of culture-specific digit
                // grouping.
                _licDaysText.Text = "Còn lại: " + days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ngày";
                _licDaysText.Foreground = BrushFromHex("#FACC15");
                _licModeText.Text = "Chế độ: Theo năm";
                _licModeText.Foreground = BrushFromHex("#E5E7EB");
                return;
            }

            if (type == PPTDLicense.LicenseType.Trial)
            {
                int days = PPTDLicense.DaysLeft();
                _licDaysText.Text = "Còn lại: " + days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ngày";
                _licDaysText.Foreground = BrushFromHex("#FACC15");
                _licModeText.Text = "Chế độ: Dùng thử";
                _licModeText.Foreground = BrushFromHex("#E5E7EB");
                return;
            }

            // Reached when the type matches none of the three branches above. That includes every
            // LicenseType value not handled here.
            _licDaysText.Text = "Hết hạn";
            _licDaysText.Foreground = BrushFromHex("#EF4444");
            _licModeText.Text = "Chế độ: Hết hạn";
            _licModeText.Foreground = BrushFromHex("#E5E7EB");
        }

        /// <summary>
        /// Builds the licence panel as a two-row grid. The top row holds a contact label, the days
        /// text, the machine id and the copy button. The bottom row holds a second label, the mode
        /// text, the key box and the activate button. The panel is stored in _licensePanelRoot and
        /// filled by RefreshLicenseUi at the end.
        /// </summary>
        private static FrameworkElement BuildLicenseSection()
        {
            _licensePanelRoot = new Border
            {
                Background = BrushFromHex("#111827"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 8, 0, 0)
            };

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Four columns size to their content, and the last star column takes the remaining
            // width so the controls stay packed to the left.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            TextBlock lhText = new TextBlock
            {
                Text = "LH: Nguyễn Văn An",
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(lhText);
            Grid.SetRow(lhText, 0);
            Grid.SetColumn(lhText, 0);

            // The initial text and colour are placeholders. RefreshLicenseUi at the end of this
            // method replaces them with the real state.
            _licDaysText = new TextBlock
            {
                Text = "Còn lại: 7 ngày",
                Foreground = BrushFromHex("#FACC15"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 4, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(_licDaysText);
            Grid.SetRow(_licDaysText, 0);
            Grid.SetColumn(_licDaysText, 1);

            StackPanel idPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            idPanel.Children.Add(new TextBlock
            {
                Text = "ID :",
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The same text-box factory as the settings fields, so it shares their look. It is
            // made read-only so the id can be selected and copied but not edited.
            _licMachineIdBox = BuildConfigTextBox("", 210);
            _licMachineIdBox.IsReadOnly = true;
            _licMachineIdBox.Height = 24;
            idPanel.Children.Add(_licMachineIdBox);
            _licCopyBtn = PrimaryButton("Sao Chép", "#0EA5E9");
            _licCopyBtn.Width = 84;
            _licCopyBtn.Height = 24;
            _licCopyBtn.Margin = new Thickness(6, 0, 0, 0);
            // Clipboard access can throw when another process holds the clipboard. The exception
            // is swallowed, so a failed copy leaves the clipboard unchanged and shows no error.
            _licCopyBtn.Click += (s, e) =>
            {
                try
                {
                    // `?? ""` keeps SetText from receiving null.
                    System.Windows.Forms.Clipboard.SetText(_licMachineIdBox.Text ?? "");
                }
                catch { }
            };
            grid.Children.Add(idPanel);
            Grid.SetRow(idPanel, 0);
            Grid.SetColumn(idPanel, 2);

            grid.Children.Add(_licCopyBtn);
            Grid.SetRow(_licCopyBtn, 0);
            Grid.SetColumn(_licCopyBtn, 3);

            TextBlock zlText = new TextBlock
            {
                Text = "SĐT (ZL): 0900.00.00.00",
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(zlText);
            Grid.SetRow(zlText, 1);
            Grid.SetColumn(zlText, 0);

            _licModeText = new TextBlock
            {
                Text = "Chế độ: Dùng thử",
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(_licModeText);
            Grid.SetRow(_licModeText, 1);
            Grid.SetColumn(_licModeText, 1);

            StackPanel keyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            keyPanel.Children.Add(new TextBlock
            {
                Text = "Key:",
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            _licKeyBox = BuildConfigTextBox("", 210);
            _licKeyBox.Height = 24;
            keyPanel.Children.Add(_licKeyBox);
            _licActivateBtn = PrimaryButton("OK", "#10B981");
            _licActivateBtn.Width = 84;
            _licActivateBtn.Height = 24;
            _licActivateBtn.Margin = new Thickness(6, 0, 0, 0);
            // On success it clears the key, redraws the status and confirms. On failure it shows
            // the message that TryActivate returned through `msg`.
            _licActivateBtn.Click += (s, e) =>
            {
                string msg;
                if (PPTDLicense.TryActivate(_licKeyBox.Text, out msg))
                {
                    _licKeyBox.Text = "";
                    RefreshLicenseUi();
                    MessageBox.Show("Kích hoạt thành công.", "PPTD");
                    return;
                }
                MessageBox.Show(msg, "PPTD");
            };

            grid.Children.Add(keyPanel);
            Grid.SetRow(keyPanel, 1);
            Grid.SetColumn(keyPanel, 2);

            grid.Children.Add(_licActivateBtn);
            Grid.SetRow(_licActivateBtn, 1);
            Grid.SetColumn(_licActivateBtn, 3);

            _licensePanelRoot.Child = grid;
            // Must come after the text blocks are assigned to the static fields. Otherwise
            // RefreshLicenseUi would return at its null check and the placeholders would stay.
            RefreshLicenseUi();
            return _licensePanelRoot;
        }

        /// <summary>
        /// Licence gate used by most actions. A permanent licence always passes. Any other type
        /// passes only while DaysLeft() is above zero, so a value of 0 already blocks. On failure
        /// it updates the panel and shows the expiry message.
        /// </summary>
        private static bool EnsureLicenseValidForUse()
        {
            // Called first so the type and day count checked below are current.
            PPTDLicense.TouchOnLoad();
            if (PPTDLicense.GetLicenseType() == PPTDLicense.LicenseType.Permanent)
                return true;
            if (PPTDLicense.DaysLeft() > 0)
                return true;
            RefreshLicenseUi();
            MessageBox.Show("Phần mềm đã hết hạn sử dụng. Vui lòng nhập key kích hoạt.", "PPTD");
            return false;
        }

        /// <summary>
        /// Handler for PPTDPreviewStore.DataChanged. The store may raise the event from code that
        /// is not on the window's thread, so the rebuild is marshalled onto the window's
        /// dispatcher. Invoke waits until the refresh finishes. With no window nothing happens, and
        /// any exception is swallowed so the store's caller is not affected.
        /// </summary>
        private static void OnPreviewStoreChanged()
        {
            try
            {
                _win?.Dispatcher.Invoke(new Action(RefreshPreviewSection));
            }
            catch { }
        }

        // ===== UI → CAD (chạy lệnh) =====
        private static void RunCadCmd(string cmd)
        {
            if (!EnsureLicenseValidForUse())
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                IntPtr hwnd = Application.MainWindow.Handle;
                if (hwnd != IntPtr.Zero)
                {
                    SetForegroundWindow(hwnd);
                    SetFocus(hwnd);
                }
                // The arguments ask AutoCAD to activate the document, not wrap up an inactive
                // document, and not echo the string on the command line.
                doc.SendStringToExecute(cmd.EndsWith(" ") ? cmd : cmd + " ", true, false, false);
            }
            catch { }
        }

        /// <summary>
        /// Updates the selection for a clicked row and redraws the table. With Shift or Control
        /// held, the row is toggled in or out of the set. Without them, the set becomes just this
        /// row. For example, if {R1, R2} is selected, a plain click on R3 leaves {R3}, and a
        /// Control-click on R1 leaves {R2}.
        /// </summary>
        private static void ToggleRowSelection(string rowId)
        {
            // Rows without an id cannot be selected, so the click is ignored and the table is not
            // rebuilt.
            if (string.IsNullOrWhiteSpace(rowId)) return;
            bool ctrlDown = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (ctrlDown)
            {
                if (_selectedRowIds.Contains(rowId)) _selectedRowIds.Remove(rowId);
                else _selectedRowIds.Add(rowId);
            }
            else
            {
                _selectedRowIds.Clear();
                _selectedRowIds.Add(rowId);
            }

            RefreshPreviewSection();
        }

        /// <summary>
        /// Selection wins over striping. Unselected rows alternate between two brushes by even and
        /// odd index, matching the command rows.
        /// </summary>
        private static SolidColorBrush GetRowBackgroundBrush(int rowIndex, bool isSelected)
        {
            if (isSelected) return BrushFromHex("#1D4ED8");
            return BrushFromHex((rowIndex % 2 == 0) ? "#0B1220" : "#0E1628");
        }

        /// <summary>
        /// Deletes the selected preview rows from the current session. It needs a licence, an
        /// active document and a current session. An empty selection only shows a prompt.
        /// </summary>
        private static void DeleteSelectedRows()
        {
            if (!EnsureLicenseValidForUse())
                return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (PPTDPreviewStore.CurrentSession == null) return;

                // Copies the set into a list so that PPTD_Impl gets a fixed snapshot even if a
                // store change prunes _selectedRowIds during the delete.
                var ids = _selectedRowIds.ToList();
                if (ids.Count == 0)
                {
                    MessageBox.Show("Vui lòng chọn ít nhất 1 dòng cần xoá.", "PPTD");
                    return;
                }

                using (doc.LockDocument())
                {
                    PPTD_Impl.DeleteRows(doc, ids);
                }

                // The ids are cleared after a successful delete so that the refresh does not try
                // to highlight rows that are gone.
                _selectedRowIds.Clear();
                RefreshPreviewSection();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Xoá dòng thất bại:\n" + ex.Message, "PPTD");
            }
        }

        /// <summary>
        /// Dark style for the tab strip container. The TabControl below also sets its background
        /// and border directly, and local values take precedence over these setters.
        /// </summary>
        private static Style BuildDarkTabControlStyle()
        {
            var style = new Style(typeof(TabControl));
            style.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#0F172A")));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#1F2937")));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            return style;
        }

        /// <summary>
        /// Dark tab headers through a replacement template. A rounded Border template-binds
        /// background, border and padding to the TabItem, and a ContentPresenter shows the Header.
        /// </summary>
        private static Style BuildDarkTabItemStyle()
        {
            var style = new Style(typeof(TabItem));
            style.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#E5E7EB")));
            style.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#111827")));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#334155")));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 6, 14, 6)));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));

            var template = new ControlTemplate(typeof(TabItem));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0));
            // TemplateBinding makes the Border follow the TabItem's own properties, so the style
            // setters and the triggers below can restyle it.
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // ContentSource "Header" points the presenter at the tab's Header and not at its
            // Content, which is the whole command list.
            content.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;

            var selectedTrigger = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#2563EB")));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#FFFFFF")));
            selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#60A5FA")));
            template.Triggers.Add(selectedTrigger);

            // Added after the selected trigger. When both are true, the later trigger wins for the
            // properties they share, so a hovered selected tab shows the hover background.
            var hoverTrigger = new Trigger { Property = FrameworkElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#1E293B")));
            hoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#F8FAFC")));
            template.Triggers.Add(hoverTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Builds the whole palette. The root grid has three rows: a scrollable star row with
        /// settings, command tabs and preview; an auto-sized footer; and the licence panel. The
        /// section builders also fill the static fields that refresh code uses later.
        /// </summary>
        private static Window BuildPptdWindow()
        {
            var win = new Window
            {
                Title = "PPTD — Bảng liệt kê tọa độ & cạnh",
                Width = 620,
                Height = 760,
                MinWidth = 410,
                MinHeight = 600,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = BrushFromHex("#0B1220"),
                Foreground = BrushFromHex("#E5E7EB"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
            };


            // Closing undoes what PPTD_Show set up: the store subscription is removed and the
            // field is cleared, so the next PPTD call builds a new window.
            win.Closed += (s, e) =>
            {
                PPTDPreviewStore.DataChanged -= OnPreviewStoreChanged;
                _win = null;
            };

            var root = new Grid
            {
                Margin = new Thickness(8)
            };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var main = new StackPanel();

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // The settings are built before the preview section. Their initial values are already
            // in PPTDUserConfig when GetVisiblePreviewColumns first runs.
            main.Children.Add(BuildConfigSection());
            main.Children.Add(Spacer(8));

            var tabs = new TabControl
            {
                Background = BrushFromHex("#0F172A"),
                BorderBrush = BrushFromHex("#1F2937"),
                Margin = new Thickness(0, 0, 0, 8),
                Style = BuildDarkTabControlStyle()
            };
            tabs.ItemContainerStyle = BuildDarkTabItemStyle();

            var tabMain = new TabItem
            {
                Header = new TextBlock { Text = "Lệnh chính", Foreground = BrushFromHex("#22C55E"), FontWeight = FontWeights.Bold },
                Content = BuildCommandsSection(null, new[]
                {
                    new { Stt = "1", NoiDung = "Pick từng điểm → lập bảng", Cmd = "PPTD1", Run = "_.PPTD1 ", Hex = "#3B82F6" },
                    new { Stt = "2", NoiDung = "Pick Polyline → lập bảng", Cmd = "PPTD2", Run = "_.PPTD2 ", Hex = "#A78BFA" },
                    new { Stt = "3", NoiDung = "Polyline có cao độ Z → lập bảng", Cmd = "PPTD3", Run = "_.PPTD3 ", Hex = "#F59E0B" },
                    new { Stt = "4", NoiDung = "Pick điểm → ghi tọa độ thủ công", Cmd = "PPTD4", Run = "_.PPTD4 ", Hex = "#22C55E" }
                })
            };

            var tabTools = new TabItem
            {
                Header = new TextBlock { Text = "Lệnh phụ", Foreground = BrushFromHex("#F59E0B"), FontWeight = FontWeights.Bold },
                Content = BuildCommandsSection(null, new[]
                {
                    new { Stt = "1", NoiDung = "Xuất bảng TEXT sang Excel", Cmd = "PXB", Run = "_.PXB ", Hex = "#06B6D4" },
                    new { Stt = "2", NoiDung = "Nội suy cao độ trên Polyline", Cmd = "PNSCD", Run = "_.PNSCD ", Hex = "#FBBF24" },
                    new { Stt = "3", NoiDung = "Nâng / hạ đồng loạt TEXT", Cmd = "PNCD", Run = "_.PNCD ", Hex = "#FB7185" },
                    new { Stt = "4", NoiDung = "Mở Point Style của AutoCAD", Cmd = "PTYPE", Run = "._PTYPE ", Hex = "#94A3B8" }
                })
            };

            tabs.Items.Add(tabMain);
            tabs.Items.Add(tabTools);
            main.Children.Add(tabs);

            // BuildPreviewSection sets _previewContentHost and fills it immediately. Refreshes
            // before this point do nothing.
            main.Children.Add(BuildPreviewSection());
            scroll.Content = main;
            Grid.SetRow(scroll, 0);
            root.Children.Add(scroll);

            var footer = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hint = new TextBlock
            {
                Text = "Tip: click nút lệnh hoặc click đúp vào dòng để chạy lệnh.",
                FontSize = 11,
                Foreground = BrushFromHex("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(hint, 0);
            footer.Children.Add(hint);

            var closeBtn = SecondaryButton("Đóng");
            closeBtn.Width = 92;
            closeBtn.Height = 28;
            closeBtn.Click += (s, e) => win.Close();
            Grid.SetColumn(closeBtn, 1);
            footer.Children.Add(closeBtn);

            Grid.SetRow(footer, 1);
            root.Children.Add(footer);

            // Built last. It also fills the licence fields that EnsureLicenseValidForUse and
            // RefreshLicenseUi use.
            var licenseSection = BuildLicenseSection();
            Grid.SetRow(licenseSection, 2);
            root.Children.Add(licenseSection);

            win.Content = root;
            return win;
        }

        
        /// <summary>
        /// Invisible fixed-height gap between stacked sections.
        /// </summary>
        private static FrameworkElement Spacer(double h)
        {
            return new Border { Height = h, Opacity = 0 };
        }

        /// <summary>
        /// Builds the settings block: text style, text height and decimal places in one grid, then
        /// start number, prefix and suffix in another, then the column checkboxes. Each field
        /// writes straight into the static PPTDUserConfig, which the drawing commands read.
        /// </summary>
        private static FrameworkElement BuildConfigSection()
        {
            var root = new Border
            {
                Background = BrushFromHex("#0F172A"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(6)
            };

            var panel = new StackPanel();
            // Turns on shared sizing for this panel. Columns in the two grids below that share a
            // SharedSizeGroup name get the same width, so labels and inputs line up across both
            // rows.
            Grid.SetIsSharedSizeScope(panel, true);
            panel.Children.Add(new TextBlock
            {
                Text = "I. Thiết lập",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#F8FAFC"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var db = Application.DocumentManager.MdiActiveDocument?.Database;
            // Without an open drawing there is no database to list styles from, so a single
            // "Standard" entry is used. An empty or null list gets the same fallback.
            List<string> styles = (db != null) ? TextStyleHelper.GetUnicodeTextStyles(db) : new List<string> { "Standard" };
            if (styles == null || styles.Count == 0)
                styles = new List<string> { "Standard" };

            // The saved style name is normalised against the drawing before the combo box matches
            // it, so the selection below refers to a style the helper accepts.
            PPTDUserConfig.TextStyleName = (db != null)
                ? TextStyleHelper.NormalizeSelectedStyle(db, PPTDUserConfig.TextStyleName)
                : "Standard";

            Grid cfgGrid = new Grid();
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel1" });
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput1" });
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel2"});
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput2" });
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel3" });
            cfgGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput3" });

            cfgGrid.Children.Add(MakeCfgLabel("Kiểu chữ:", 0));
            var cbStyle = BuildDarkComboBox(70);
            cbStyle.Height = 26;
            cbStyle.ItemsSource = styles;
            // The match ignores case. When the saved name is not in the list, the first style is
            // selected and written back, so config and combo box start out the same.
            var currentStyle = styles.FirstOrDefault(x => x.Equals(PPTDUserConfig.TextStyleName, StringComparison.OrdinalIgnoreCase));
            cbStyle.SelectedItem = currentStyle ?? styles.FirstOrDefault();
            if (cbStyle.SelectedItem != null)
                PPTDUserConfig.TextStyleName = cbStyle.SelectedItem.ToString();
            // Any later change is saved straight away. A non-string or null selection falls back
            // to "Standard".
            cbStyle.SelectionChanged += (s, e) => PPTDUserConfig.TextStyleName = cbStyle.SelectedItem as string ?? "Standard";
            Grid.SetColumn(cbStyle, 1); cfgGrid.Children.Add(cbStyle);

            cfgGrid.Children.Add(MakeCfgLabel("Cao chữ:", 2));
            var tbHeight = BuildConfigTextBox(PPTDUserConfig.TextHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), 70);
            // Committed on focus loss, not on each keystroke. A comma is turned into a dot so
            // either decimal mark parses. Only positive values are kept, and the box is always
            // rewritten from config. For example, "2,5" becomes 2.5 and shows as "2.5", while "0"
            // or "abc" restores the previous height.
            tbHeight.LostKeyboardFocus += (s, e) =>
            {
                double v;
                if (double.TryParse((tbHeight.Text ?? "").Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out v) && v > 0)
                {
                    PPTDUserConfig.TextHeight = v;
                }

                // The "0.##" format keeps at most two decimals, so a stored 2.456 is shown as
                // "2.46" while the config keeps the full value.
                tbHeight.Text = PPTDUserConfig.TextHeight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            };
            Grid.SetColumn(tbHeight, 3); cfgGrid.Children.Add(tbHeight);

            cfgGrid.Children.Add(MakeCfgLabel("Số thập phân:", 4));
            var tbDec = BuildConfigTextBox(PPTDUserConfig.DecimalPlaces.ToString(), 70);
            // Accepts whole numbers from 0 to 8. Anything else, such as "9" or "-1", leaves the
            // setting unchanged, and the box is reset to the stored value.
            tbDec.LostKeyboardFocus += (s, e) =>
            {
                int v;
                if (int.TryParse(tbDec.Text, out v) && v >= 0 && v <= 8) PPTDUserConfig.DecimalPlaces = v;
                tbDec.Text = PPTDUserConfig.DecimalPlaces.ToString();
            };
            Grid.SetColumn(tbDec, 5); cfgGrid.Children.Add(tbDec);

            panel.Children.Add(cfgGrid);
            panel.Children.Add(Spacer(8));

            Grid numGrid = new Grid();
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel1" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput1" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel2" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput2" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "CfgLabel3" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70), SharedSizeGroup = "CfgInput3" });
            numGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            numGrid.Children.Add(MakeCfgLabel("Số bắt đầu:", 0));
            var tbStart = BuildConfigTextBox(PPTDUserConfig.StartNumber.ToString(), 70);
            // Updates config on each keystroke when the text is a positive integer, so a command
            // started without leaving the box already uses the typed number. Partial or invalid
            // text is ignored here.
            tbStart.TextChanged += (s, e) =>
            {
                int v;
                if (int.TryParse(tbStart.Text, out v) && v > 0) PPTDUserConfig.StartNumber = v;
            };
            // On focus loss, invalid or non-positive input is forced to 1, not restored. For
            // example, "0" or "abc" becomes 1.
            tbStart.LostKeyboardFocus += (s, e) =>
            {
                int v;
                if (!int.TryParse(tbStart.Text, out v) || v <= 0) v = 1;
                PPTDUserConfig.StartNumber = v;
                tbStart.Text = PPTDUserConfig.StartNumber.ToString();
            };
            Grid.SetColumn(tbStart, 1); numGrid.Children.Add(tbStart);

            numGrid.Children.Add(MakeCfgLabel("Tiền tố:", 2));
            var tbPrefix = BuildConfigTextBox(PPTDUserConfig.Prefix, 70);
            // Prefix and suffix are stored on every change with no validation, and an empty box
            // stores an empty string.
            tbPrefix.TextChanged += (s, e) => PPTDUserConfig.Prefix = tbPrefix.Text ?? "";
            Grid.SetColumn(tbPrefix, 3); numGrid.Children.Add(tbPrefix);

            numGrid.Children.Add(MakeCfgLabel("Hậu tố:", 4));
            var tbSuffix = BuildConfigTextBox(PPTDUserConfig.Suffix, 70);
            tbSuffix.TextChanged += (s, e) => PPTDUserConfig.Suffix = tbSuffix.Text ?? "";
            Grid.SetColumn(tbSuffix, 5); numGrid.Children.Add(tbSuffix);

            panel.Children.Add(numGrid);
            panel.Children.Add(Spacer(8));
            panel.Children.Add(BuildColumnSelectorRow());

            root.Child = panel;
            return root;
        }

        /// <summary>
        /// Label placed in a given grid column, with a right margin that separates it from its
        /// input.
        /// </summary>
        private static TextBlock MakeCfgLabel(string text, int col)
        {
            var label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = BrushFromHex("#E5E7EB"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(label, col);
            return label;
        }

        /// <summary>
        /// Row of checkboxes that control which columns the tables and preview show. Each column
        /// option stores its flag and then rebuilds the current session and its visibility. The
        /// group option only updates grouping for the current session.
        /// </summary>
        private static FrameworkElement BuildColumnSelectorRow()
        {
            var root = new Border
            {
                Background = BrushFromHex("#0B1220"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6)
            };

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            stack.Children.Add(new TextBlock
            {
                Text = "Hiển thị:",
                FontSize = 11,
                Foreground = BrushFromHex("#E5E7EB"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });

            stack.Children.Add(
                BuildOptionCheckBox("STT", PPTDUserConfig.ShowSTT, v =>
                {
                    PPTDUserConfig.ShowSTT = v;
                    RebuildCurrentSessionFromUi();
                }));

            stack.Children.Add(
                BuildOptionCheckBox("X", PPTDUserConfig.ShowX, v =>
                {
                    PPTDUserConfig.ShowX = v;
                    RebuildCurrentSessionFromUi();
                }));

            stack.Children.Add(
                BuildOptionCheckBox("Y", PPTDUserConfig.ShowY, v =>
                {
                    PPTDUserConfig.ShowY = v;
                    RebuildCurrentSessionFromUi();
                }));

            stack.Children.Add(
                BuildOptionCheckBox("Z", PPTDUserConfig.ShowZ, v =>
                {
                    PPTDUserConfig.ShowZ = v;
                    RebuildCurrentSessionFromUi();
                }));

            stack.Children.Add(
                BuildOptionCheckBox("Chiều dài", PPTDUserConfig.ShowLength, v =>
                {
                    PPTDUserConfig.ShowLength = v;
                    RebuildCurrentSessionFromUi();
                }));
            stack.Children.Add(
                BuildOptionCheckBox("Đảo X-Y", PPTDUserConfig.SwapXY, v =>
                {
                    PPTDUserConfig.SwapXY = v;
                    RebuildCurrentSessionFromUi();
                }));
            
            // Unlike the column toggles, this one does not rebuild the session. It only asks
            // PPTD_Impl to update the group.
            stack.Children.Add(
            BuildOptionCheckBox(
            "Tạo Group",
            PPTDUserConfig.CreateGroup,
            v =>
            {
            PPTDUserConfig.CreateGroup = v;

            // chỉ đổi group của entity hiện tại
            SyncGroupStateFromUi();
            }));

            root.Child = stack;
            return root;
        }

        /// <summary>
        /// Checkbox that reports its new state through onChanged. IsChecked is set in the
        /// initializer, before the handlers are attached, so the starting value does not trigger a
        /// callback. Only later user changes do.
        /// </summary>
        private static CheckBox BuildOptionCheckBox(string text, bool isChecked, Action<bool> onChanged)
        {
            var cb = new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                Foreground = BrushFromHex("#E5E7EB"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            cb.Checked += (s, e) =>
            {
                if (onChanged != null) onChanged(true);
            };

            cb.Unchecked += (s, e) =>
            {
                if (onChanged != null) onChanged(false);
            };

            return cb;
        }

        /// <summary>
        /// Builds one tab's command list: an optional title, a header and one row per item. Items
        /// are read dynamically, so each must have string properties Stt, NoiDung, Cmd, Run and
        /// Hex. A missing property throws at runtime when the window is built.
        /// </summary>
        private static FrameworkElement BuildCommandsSection(string title, IEnumerable<dynamic> items)
        {
            var root = new StackPanel();

            if (!string.IsNullOrWhiteSpace(title))
            {
                root.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = BrushFromHex("#F8FAFC"),
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            var panel = new Border
            {
                Background = BrushFromHex("#0F172A"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(6)
            };

            var stack = new StackPanel();
            stack.Children.Add(BuildCommandHeader());
            // The index drives the alternating row background in BuildCommandRow.
            int rowIndex = 0;

            foreach (var it in items)
            {
                stack.Children.Add(BuildCommandRow((string)it.Stt, (string)it.NoiDung, (string)it.Cmd, (string)it.Run, (string)it.Hex, rowIndex));
                rowIndex++;
            }

            panel.Child = stack;
            root.Children.Add(panel);
            return root;
        }

        /// <summary>
        /// Header row. Its fixed 52/250/70 widths must match the column widths in BuildCommandRow
        /// so that headers sit over their cells.
        /// </summary>
        private static FrameworkElement BuildCommandHeader()
        {
            var grid = new Grid
            {
                Height = 22,
                Background = BrushFromHex("#111827"),
                Margin = new Thickness(0, 0, 0, 2)
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            grid.Children.Add(MakeHeaderCell("STT", 0));
            grid.Children.Add(MakeHeaderCell("Nội dung", 1));
            grid.Children.Add(MakeHeaderCell("Tên lệnh", 2));
            return grid;
        }

        /// <summary>
        /// One command row: number, description and a coloured button. A button click records `cmd`
        /// as the active command, refreshes the preview so its columns match that command, and then
        /// sends `run`. A double click on the row only sends `run`, and the active command is left
        /// as it was.
        /// </summary>
        private static Border BuildCommandRow(string stt, string content, string cmd, string run, string accentHex, int rowIndex)
        {
            // Even rows get the first background and odd rows the second. For example, index 0 and
            // 2 share a colour, while index 1 differs.
            var rowBg = BrushFromHex((rowIndex % 2 == 0) ? "#0B1220" : "#0E1628");
            var rowBorder = BrushFromHex("#1F2937");

            var row = new Border
            {
                Background = rowBg,
                BorderBrush = rowBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 0, 3)
            };

            var grid = new Grid { Height = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            var sttCell = new Border
            {
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = new TextBlock
                {
                    Text = stt,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = BrushFromHex("#E5E7EB"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            var contentCell = new Border
            {
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(10, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = content,
                    FontSize = 10.5,
                    Foreground = BrushFromHex("#E5E7EB"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };

            var btn = PrimaryButton(cmd, accentHex);
            btn.Width = 70;
            btn.Height = 20;
            btn.FontSize = 10.0;
            btn.Click += (s, e) =>
            {
                // Set before the refresh because GetVisiblePreviewColumns and FindDrawLinkByRow
                // read ActiveCommand.
                PPTDPreviewStore.ActiveCommand = cmd;
                RefreshPreviewSection();
                RunCadCmd(run);
            };

            var cmdCell = new Border
            {
                Child = new Grid
                {
                    Children =
        {
            btn
        }
                }
            };

            Grid.SetColumn(sttCell, 0);
            Grid.SetColumn(contentCell, 1);
            Grid.SetColumn(cmdCell, 2);

            grid.Children.Add(sttCell);
            grid.Children.Add(contentCell);
            grid.Children.Add(cmdCell);

            row.Child = grid;

            row.MouseLeftButtonDown += (s, e) =>
            {
                // ClickCount 2 means this is the second press of a double click. A single press
                // does nothing here.
                if (e.ClickCount == 2) RunCadCmd(run);
            };

            return row;
        }

        /// <summary>
        /// Builds the preview block: a title bar with Choose, Add, Delete and Update buttons, and
        /// the host grid that RefreshPreviewSection fills. Update runs the PPTDUPDATE command
        /// through RunCadCmd, while the other three call the static handlers directly.
        /// </summary>
        private static FrameworkElement BuildPreviewSection()
        {
            var root = new Border
            {
                Background = BrushFromHex("#0F172A"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(6)
            };

            var stack = new StackPanel();

            var titleGrid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                Text = "II. Thông tin",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#F8FAFC"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 0);
            titleGrid.Children.Add(title);

            var chooseBtn = PrimaryButton("Chọn", "#6366F1");
            chooseBtn.Width = 68;
            chooseBtn.Height = 28;
            chooseBtn.Margin = new Thickness(0, 0, 8, 0);
            chooseBtn.Click += (s, e) => SelectExistingSessionFromDrawing();
            Grid.SetColumn(chooseBtn, 1);
            titleGrid.Children.Add(chooseBtn);

            var pickBtn = PrimaryButton("Thêm", "#3B82F6");
            pickBtn.Width = 68;
            pickBtn.Height = 28;
            pickBtn.Margin = new Thickness(0, 0, 8, 0);
            pickBtn.Click += (s, e) => AddPointByPickingOnDrawing();
            Grid.SetColumn(pickBtn, 2);
            titleGrid.Children.Add(pickBtn);

            var deleteBtn = PrimaryButton("Xoá", "#EF4444");
            deleteBtn.Width = 68;
            deleteBtn.Height = 28;
            deleteBtn.Margin = new Thickness(0, 0, 8, 0);
            deleteBtn.Click += (s, e) => DeleteSelectedRows();
            Grid.SetColumn(deleteBtn, 3);
            titleGrid.Children.Add(deleteBtn);

            var updateBtn = PrimaryButton("Cập nhật", "#10B981");
            updateBtn.Width = 78;
            updateBtn.Height = 28;
            updateBtn.HorizontalAlignment = HorizontalAlignment.Right;
            updateBtn.Click += (s, e) => RunCadCmd("_.PPTDUPDATE ");
            Grid.SetColumn(updateBtn, 4);
            titleGrid.Children.Add(updateBtn);

            stack.Children.Add(titleGrid);

            _previewContentHost = new Grid();
            stack.Children.Add(_previewContentHost);

            root.Child = stack;

            // Fills the table once at build time so the palette opens showing the current store
            // data.
            RefreshPreviewSection();
            return root;
        }

        /// <summary>
        /// Rebuilds the preview table from the store. Ids no longer present are dropped from the
        /// selection first, so the selection only ever names existing rows. For example, with {R1,
        /// R3} selected and rows R1 and R2 in the store, only R1 stays selected.
        /// </summary>
        private static void RefreshPreviewSection()
        {
            if (_previewContentHost == null) return;

            var rows = PPTDPreviewStore.GetRows();
            _selectedRowIds.RemoveWhere(id =>
                !rows.Any(r => string.Equals(r.RowId, id, StringComparison.OrdinalIgnoreCase)));

            // The old table is discarded and a new one built on every refresh, including each
            // selection click. Any text box being edited is replaced too.
            _previewContentHost.Children.Clear();
            var root = new StackPanel();
            root.Children.Add(BuildPreviewTable(rows));
            _previewContentHost.Children.Add(root);
        }

        /// <summary>
        /// Builds the header and one row grid per store row. Both use the same column definitions:
        /// 90 pixels for STT and equal star widths for the rest, so cells line up with headers. The
        /// STT cell is an editable text box that renames the row in the drawing. The length cell
        /// also selects its text entity in the drawing.
        /// </summary>
        private static FrameworkElement BuildPreviewTable(List<PPTDPreviewRow> rows)
        {
            var columns = GetVisiblePreviewColumns(PPTDPreviewStore.ActiveCommand);

            var panel = new Border
            {
                Background = BrushFromHex("#0B1220"),
                BorderBrush = BrushFromHex("#1F2937"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6)
            };

            var stack = new StackPanel();

            var grid = new Grid
            {
                Height = 24,
                Background = BrushFromHex("#111827"),
                Margin = new Thickness(0, 0, 0, 3)
            };

            foreach (var col in columns)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = (col == "STT") ? new GridLength(90) : new GridLength(1, GridUnitType.Star)
                });
            }

            for (int i = 0; i < columns.Count; i++)
            {
                var cell = new Border
                {
                    BorderBrush = BrushFromHex("#334155"),
                    BorderThickness = (i < columns.Count - 1) ? new Thickness(0, 0, 1, 0) : new Thickness(0),
                    Child = new TextBlock
                    {
                        Text = columns[i],
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = BrushFromHex("#F8FAFC"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }

            stack.Children.Add(grid);

            // Null is treated like an empty list, and the header is still shown above the hint
            // text.
            if (rows == null || rows.Count == 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "Chưa có dữ liệu. Hãy chạy lệnh và chọn điểm/polyline, khung này sẽ hiện dữ liệu thật.",
                    FontSize = 10.5,
                    Foreground = BrushFromHex("#94A3B8"),
                    Margin = new Thickness(4, 6, 4, 2)
                });
            }
            else
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    // Declared inside the loop, so each handler below captures its own row and not
                    // the last one.
                    var rowData = rows[r];
                    // A row without an id can never appear selected, which matches
                    // ToggleRowSelection ignoring blank ids.
                    bool isSelected = !string.IsNullOrWhiteSpace(rowData.RowId) && _selectedRowIds.Contains(rowData.RowId);
                    var rowGrid = new Grid
                    {
                        Height = 24,
                        Background = GetRowBackgroundBrush(r, isSelected),
                        Margin = new Thickness(0, 0, 0, 1),
                        Tag = rowData.RowId
                    };

                    foreach (var col in columns)
                    {
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = (col == "STT") ? new GridLength(90) : new GridLength(1, GridUnitType.Star)
                        });
                    }

                    for (int c = 0; c < columns.Count; c++)
                    {
                        var col = columns[c];
                        var value = GetPreviewCellValue(rowData, col);
                        FrameworkElement cellContent;

                        if (col == "STT")
                        {
                            var tb = new TextBox
                            {
                                Text = value,
                                FontSize = 10.5,
                                Foreground = BrushFromHex("#F8FAFC"),
                                Background = Brushes.Transparent,
                                BorderBrush = BrushFromHex("#475569"),
                                BorderThickness = new Thickness(0),
                                CaretBrush = BrushFromHex("#F8FAFC"),
                                SelectionBrush = BrushFromHex("#2563EB"),
                                SelectionOpacity = 0.65,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Padding = new Thickness(2, 0, 2, 0),
                                IsReadOnly = string.Equals(rowData.RowId, "R_CLOSE", StringComparison.OrdinalIgnoreCase)
                            };
                            // Leaves the preview press unhandled so the event can continue to the
                            // row.
                            tb.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = false; }; // Không chặn chọn dòng
                            // Sends the rename on every text change, so each keystroke writes the
                            // partial name to the drawing. Failures are written to the AutoCAD
                            // command line and not shown in a dialog.
                            tb.TextChanged += (s, ev) =>
                            {
                                try
                                {
                                    var doc = Application.DocumentManager.MdiActiveDocument;
                                    if (doc != null && !string.IsNullOrWhiteSpace(rowData.RowId))
                                        PPTD_Impl.RenameRow(doc, rowData.RowId, tb.Text);
                                }
                                catch (System.Exception ex)
                                {
                                    var doc = Application.DocumentManager.MdiActiveDocument;
                                    doc?.Editor.WriteMessage("\nRenameRow lỗi: " + ex.Message);
                                }
                            };
                            // Focus loss and Enter send the same rename again with the final text.
                            // Their errors are swallowed.
                            tb.LostKeyboardFocus += (s, ev) =>
                            {
                                try
                                {
                                    var doc = Application.DocumentManager.MdiActiveDocument;
                                    if (doc != null && !string.IsNullOrWhiteSpace(rowData.RowId))
                                        PPTD_Impl.RenameRow(doc, rowData.RowId, tb.Text);
                                }
                                catch { }
                            };
                            tb.KeyDown += (s, ev) =>
                            {
                                if (ev.Key == Key.Return)
                                {
                                    try
                                    {
                                        var doc = Application.DocumentManager.MdiActiveDocument;
                                        if (doc != null && !string.IsNullOrWhiteSpace(rowData.RowId))
                                            PPTD_Impl.RenameRow(doc, rowData.RowId, tb.Text);
                                    }
                                    catch { }
                                }
                            };
                            cellContent = tb;
                        }
                        else
                        {
                            cellContent = new TextBlock
                            {
                                Text = value,
                                FontSize = 10.5,
                                Foreground = BrushFromHex("#E5E7EB"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis
                            };
                        }

                        var cell = new Border
                        {
                            BorderBrush = BrushFromHex("#1F2937"),
                            BorderThickness = (c < columns.Count - 1) ? new Thickness(0, 0, 1, 0) : new Thickness(0),
                            Padding = new Thickness(6, 0, 6, 0),
                            Child = cellContent
                        };

                        // Clicking a length cell both selects the row and selects the linked
                        // length text in the drawing, when the link has one.
                        if (col == "Chiều dài")
                        {
                            cell.MouseLeftButtonDown += (s, e) =>
                             {
                                ToggleRowSelection(rowData.RowId);
                                var link = FindDrawLinkByRow(rowData);
                                if (link != null)
                                {
                                if (!link.LengthTextId.IsNull)
                                SelectEntityInDrawing(link.LengthTextId);
                                }
                                // Marking the event handled stops it reaching the row grid's
                                // handler below. Otherwise ToggleRowSelection would run twice, and
                                // a Control-click would select and then deselect the row.
                                e.Handled = true;
                             };
                        }

                        Grid.SetColumn(cell, c);
                        rowGrid.Children.Add(cell);
                    }

                    rowGrid.MouseLeftButtonDown += (s, e) => ToggleRowSelection(rowData.RowId);

                    stack.Children.Add(rowGrid);
                }
            }

            panel.Child = stack;
            return panel;
        }
        /// <summary>
        /// Finds the drawing link for a preview row among the links of the active command, with
        /// "PPTD1" used when none is set. It matches RowKey against RowId, or against STT when
        /// RowId is null, ignoring case. It returns null when nothing matches.
        /// </summary>
        private static PPTDPreviewStore.PPTDDrawLink FindDrawLinkByRow(PPTDPreviewRow row)
        {
         if (row == null) return null;

         return PPTDPreviewStore.PPTDDrawLinkStore
        .GetByCommand(PPTDPreviewStore.ActiveCommand ?? "PPTD1")
        .FirstOrDefault(x =>
            string.Equals(x.RowKey, row.RowId ?? row.STT, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects one entity in AutoCAD as the pickfirst set and regenerates the display. Null or
        /// invalid ids are ignored, and any failure is swallowed so a click in the table never
        /// raises an error.
        /// </summary>
        private static void SelectEntityInDrawing(ObjectId id)
        {
            try
            {
                if (id.IsNull || !id.IsValid) return;

                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                IntPtr hwnd = Application.MainWindow.Handle;
                if (hwnd != IntPtr.Zero)
                {
                    SetForegroundWindow(hwnd);
                    SetFocus(hwnd);
                }

                // SetImpliedSelection makes the entity the current selection, so the next AutoCAD
                // command can act on it without asking for a pick.
                doc.Editor.SetImpliedSelection(new[] { id });
                doc.Editor.Regen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works out the preview columns for a command. STT is always first. X and Y follow their
        /// flags. Z appears only for PPTD3, and length appears for every command except PPTD4. For
        /// example, with all flags on, "PPTD3" gives STT, X, Y, Z, Chiều dài, while "PPTD4" gives
        /// STT, X, Y.
        /// </summary>
        private static List<string> GetVisiblePreviewColumns(string cmd)
        {
            var cols = new List<string>();

            cols.Add("STT");

            if (PPTDUserConfig.ShowX)
                cols.Add("X");

            if (PPTDUserConfig.ShowY)
                cols.Add("Y");

            // Both comparisons ignore case. A null command never matches, so it hides Z and allows
            // length.
            if (string.Equals(cmd, "PPTD3", StringComparison.OrdinalIgnoreCase) && PPTDUserConfig.ShowZ)
                cols.Add("Z");

            if (!string.Equals(cmd, "PPTD4", StringComparison.OrdinalIgnoreCase) && PPTDUserConfig.ShowLength)
                cols.Add("Chiều dài");

            return cols;
        }

        /// <summary>
        /// Returns the text for one cell by column header. Null fields become empty strings. X and
        /// Y pass through PPTDCoordinateSwap.Apply by reference first, so the X and Y columns show
        /// whatever values it leaves in them. An unknown header gives an empty string.
        /// </summary>
        private static string GetPreviewCellValue(PPTDPreviewRow row, string col)
        {
            string x = row.X ?? "";
            string y = row.Y ?? "";
            PPTDCoordinateSwap.Apply(ref x, ref y);

            switch (col)
            {
                case "STT": return row.STT ?? "";
                case "X": return x;
                case "Y": return y;
                case "Z": return row.Z ?? "";
                case "Chiều dài": return row.Length ?? "";
                default: return "";
            }
        }

        /// <summary>
        /// Shows or hides the drawn entities of the active command's links to match the display
        /// flags. Name text and circles follow ShowSTT. Length text follows ShowLength, except for
        /// PPTD4. Ids that are null, invalid or erased are skipped.
        /// </summary>
        private static void ApplyDrawingVisibility()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                var cmd = PPTDPreviewStore.ActiveCommand ?? "PPTD1";
                var links = PPTDPreviewStore.PPTDDrawLinkStore.GetByCommand(cmd);

                // The lock and the single transaction cover every link. If any GetObject throws,
                // the transaction is disposed without Commit and none of the visibility changes
                // are kept. The outer catch then swallows the error.
                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        bool lengthAllowed = !string.Equals(cmd, "PPTD4", StringComparison.OrdinalIgnoreCase);

                        foreach (var link in links)
                        {
                            if (!link.NameTextId.IsNull &&
                                link.NameTextId.IsValid && !link.NameTextId.IsErased)
                            {
                                // Opened ForWrite because Visible is changed. The final false
                                // means erased objects are not opened, which the IsErased check
                                // above already rules out.
                                var ent = tr.GetObject(link.NameTextId, OpenMode.ForWrite, false) as Entity;
                                if (ent != null) ent.Visible = PPTDUserConfig.ShowSTT;
                            }

                            if (!link.CircleId.IsNull &&
                                link.CircleId.IsValid && !link.CircleId.IsErased)
                            {
                                var ent = tr.GetObject(link.CircleId, OpenMode.ForWrite, false) as Entity;
                                if (ent != null) ent.Visible = PPTDUserConfig.ShowSTT;
                            }

                            if (!link.LengthTextId.IsNull &&
                                link.LengthTextId.IsValid && !link.LengthTextId.IsErased)
                            {
                                var ent = tr.GetObject(link.LengthTextId, OpenMode.ForWrite, false) as Entity;
                                if (ent != null)
                                    ent.Visible = lengthAllowed && PPTDUserConfig.ShowLength;   // PPTD4 luôn ẩn chiều dài
                            }
                        }

                        tr.Commit();
                    }
                }

                // Regen after the commit so the hidden or shown entities are redrawn at once.
                doc.Editor.Regen();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after a display checkbox changes. It updates the current session in the drawing
        /// without prompting, then applies entity visibility, then rebuilds the preview.
        /// ApplyDrawingVisibility takes its own lock, so it is called after this lock is released.
        /// </summary>
        private static void RebuildCurrentSessionFromUi()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                using (doc.LockDocument())
                {
                    PPTD_Impl.UpdateCurrentSessionSilent(doc);
                }

                ApplyDrawingVisibility();
                RefreshPreviewSection();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Cập nhật hiển thị thất bại:\n" + ex.Message, "PPTD");
            }
        }

        /// <summary>
        /// Header cell for the command list. Only columns 0 and 1 get a right divider, which fits
        /// the three-column layout of BuildCommandHeader.
        /// </summary>
        private static FrameworkElement MakeHeaderCell(string text, int col)
        {
            var border = new Border
            {
                BorderBrush = BrushFromHex("#334155")
            };

            border.BorderThickness = (col < 2) ? new Thickness(0, 0, 1, 0) : new Thickness(0);
            border.Padding = new Thickness(8, 0, 8, 0);

            border.Child = new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = BrushFromHex("#F8FAFC"),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(border, col);
            return border;
        }

        // Đồng bộ Group cho entity hiện tại (update group tại session đang mở trên bảng)
        private static void SyncGroupStateFromUi()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                using (doc.LockDocument())
                {
                    // Only the grouping of the current session changes. Coordinates and labels are
                    // left as they are.
                    PPTD_Impl.UpdateGroupOnly(doc);
                }

                RefreshPreviewSection();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Cập nhật group thất bại:\n" + ex.Message, "PPTD");
            }
        }

        /// <summary>
        /// Dark single-line text box used across the settings and licence panels. Width also
        /// becomes MinWidth so the box does not shrink below it in auto-sized columns. A style with
        /// the same colours and a focus trigger is attached.
        /// </summary>
        private static TextBox BuildConfigTextBox(string value = "", double width = 110)
        {
            var tb = new TextBox
            {
                Text = value ?? "",
                Width = width,
                Height = 26,
                MinWidth = width,
                Padding = new Thickness(6, 1, 6, 1),
                Background = BrushFromHex("#0B1220"),
                Foreground = BrushFromHex("#F8FAFC"),
                BorderBrush = BrushFromHex("#334155"),
                BorderThickness = new Thickness(1),
                CaretBrush = BrushFromHex("#F8FAFC"),
                SelectionBrush = BrushFromHex("#2563EB"),
                SelectionOpacity = 0.65,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var style = new Style(typeof(TextBox));

            style.Setters.Add(new Setter(
                Control.BackgroundProperty,
                BrushFromHex("#0B1220")));

            style.Setters.Add(new Setter(
                Control.ForegroundProperty,
                BrushFromHex("#F8FAFC")));

            style.Setters.Add(new Setter(
                Control.BorderBrushProperty,
                BrushFromHex("#334155")));

            style.Setters.Add(new Setter(
                Control.BorderThicknessProperty,
                new Thickness(1)));

            var focusTrigger = new Trigger
            {
                Property = UIElement.IsKeyboardFocusedProperty,
                Value = true
            };

            focusTrigger.Setters.Add(new Setter(
                Control.BorderBrushProperty,
                BrushFromHex("#60A5FA")));

            style.Triggers.Add(focusTrigger);

            tb.Style = style;

            return tb;
        }
        /// <summary>
        /// Non-editable dark combo box with a fully replaced template. Its layers, in order, are: a
        /// border, a presenter showing the selected item, a drawn arrow, an invisible toggle
        /// covering the whole control, and the dropdown popup. Items get their own style for
        /// normal, highlighted and selected states.
        /// </summary>
        private static ComboBox BuildDarkComboBox(double width = 110)
        {
            var cb = new ComboBox
            {
                Width = width,
                Height = 26,
                MinWidth = width,
                Background = BrushFromHex("#0B1220"),
                Foreground = BrushFromHex("#F8FAFC"),
                BorderBrush = BrushFromHex("#334155"),
                BorderThickness = new Thickness(1),
                IsEditable = false,
                IsTextSearchEnabled = true,
                MaxDropDownHeight = 220,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 20, 0)
            };

            // Style cho từng ComboBoxItem
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#0B1220")));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#F8FAFC")));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
            itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));

            var itemHoverTrigger = new Trigger
            {
                Property = ComboBoxItem.IsHighlightedProperty,
                Value = true
            };
            itemHoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#1E293B")));
            itemHoverTrigger.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#FFFFFF")));
            itemStyle.Triggers.Add(itemHoverTrigger);

            var itemSelectedTrigger = new Trigger
            {
                Property = ComboBoxItem.IsSelectedProperty,
                Value = true
            };
            itemSelectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#2563EB")));
            itemSelectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#FFFFFF")));
            itemStyle.Triggers.Add(itemSelectedTrigger);

            cb.ItemContainerStyle = itemStyle;

            // Template cho ComboBox
            var comboStyle = new Style(typeof(ComboBox));
            comboStyle.Setters.Add(new Setter(Control.BackgroundProperty, BrushFromHex("#0B1220")));
            comboStyle.Setters.Add(new Setter(Control.ForegroundProperty, BrushFromHex("#F8FAFC")));
            comboStyle.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#334155")));
            comboStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            // A null focus visual style removes the default dashed focus rectangle. The focus
            // trigger below recolours the border instead.
            comboStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));

            var template = new ControlTemplate(typeof(ComboBox));

            var grid = new FrameworkElementFactory(typeof(Grid));
            var border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Bd";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            grid.AppendChild(border);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.MarginProperty, new Thickness(4, 0, 20, 0));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Because the box is not editable, the selected value is shown through
            // SelectionBoxItem, the property ComboBox exposes for the closed display.
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            content.SetValue(ContentPresenter.ContentStringFormatProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemStringFormatProperty));
            content.SetValue(TextElement.ForegroundProperty, BrushFromHex("#F8FAFC"));
            grid.AppendChild(content);

            var arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "▼");
            arrow.SetValue(TextBlock.ForegroundProperty, BrushFromHex("#CBD5E1"));
            arrow.SetValue(TextBlock.FontSizeProperty, 10.0);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            grid.AppendChild(arrow);

            // The toggle is fully transparent and sits above the other layers, with ZIndex 10 and
            // stretched alignment. A click anywhere on the control hits it, and its two-way
            // binding to IsDropDownOpen opens or closes the list.
            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.Name = "DropDownToggle";
            toggle.SetValue(UIElement.OpacityProperty, 0.0);
            toggle.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            toggle.SetValue(Panel.ZIndexProperty, 10);
            toggle.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            toggle.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
            grid.AppendChild(toggle);

            var popup = new FrameworkElementFactory(typeof(Popup));
            // The name PART_Popup is the one ComboBox looks for in its template to find its
            // dropdown.
            popup.Name = "PART_Popup";
            popup.SetValue(Popup.AllowsTransparencyProperty, false);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
            popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });
            popup.SetBinding(Popup.PlacementTargetProperty, new System.Windows.Data.Binding
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var dropBorder = new FrameworkElementFactory(typeof(Border));
            dropBorder.SetValue(Border.BackgroundProperty, BrushFromHex("#0B1220"));
            dropBorder.SetValue(Border.BorderBrushProperty, BrushFromHex("#334155"));
            dropBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            dropBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // Binding MinWidth to the combo box's ActualWidth makes the list at least as wide as
            // the box. MaxHeight follows MaxDropDownHeight, which is 220 here, so longer lists
            // scroll.
            dropBorder.SetBinding(FrameworkElement.MinWidthProperty, new System.Windows.Data.Binding("ActualWidth")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            dropBorder.SetBinding(FrameworkElement.MaxHeightProperty, new System.Windows.Data.Binding("MaxDropDownHeight")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
            scroll.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            // ItemsPresenter is where the ComboBoxItems are generated. Wrapping it in a
            // ScrollViewer with CanContentScroll gives item-by-item scrolling inside the height
            // cap.
            var itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            scroll.AppendChild(itemsPresenter);

            dropBorder.AppendChild(scroll);
            popup.AppendChild(dropBorder);
            grid.AppendChild(popup);

            template.VisualTree = grid;

            // Focus trigger
            var focusTrigger = new Trigger
            {
                Property = UIElement.IsKeyboardFocusWithinProperty,
                Value = true
            };
            // The setters use TargetName "Bd", so the triggers recolour the template's named
            // border and not the control itself.
            focusTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#60A5FA"), "Bd"));
            template.Triggers.Add(focusTrigger);

            // Dropdown open trigger
            var openTrigger = new Trigger
            {
                Property = ComboBox.IsDropDownOpenProperty,
                Value = true
            };
            openTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, BrushFromHex("#60A5FA"), "Bd"));
            template.Triggers.Add(openTrigger);

            comboStyle.Setters.Add(new Setter(Control.TemplateProperty, template));

            cb.Style = comboStyle;
            return cb;
        }

        /// <summary>
        /// Borderless button filled with the given accent colour, with white text and a hand
        /// cursor, used for the command and action buttons.
        /// </summary>
        private static Button PrimaryButton(string text, string accentHex)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = BrushFromHex(accentHex),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
        }

        /// <summary>
        /// Neutral button with a thin border, used for the footer close button.
        /// </summary>
        private static Button SecondaryButton(string text)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                Background = BrushFromHex("#111827"),
                Foreground = BrushFromHex("#E5E7EB"),
                BorderThickness = new Thickness(1),
                BorderBrush = BrushFromHex("#1F2937")
            };
        }

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB", with or without the '#' and surrounding spaces. Six
        /// digits give an opaque colour. For example, "#FF8000" gives a=255, r=255, g=128, b=0, and
        /// "80FF8000" gives the same colour with a=128. A null or blank string gives Transparent.
        /// Any other length keeps the defaults, giving opaque black. Non-hex digits make
        /// Convert.ToByte throw.
        /// </summary>
        private static System.Windows.Media.Color ColorFromHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return System.Windows.Media.Colors.Transparent;
            hex = hex.Trim().TrimStart('#');

            byte a = 255, r = 0, g = 0, b = 0;

            if (hex.Length == 6)
            {
                r = Convert.ToByte(hex.Substring(0, 2), 16);
                g = Convert.ToByte(hex.Substring(2, 2), 16);
                b = Convert.ToByte(hex.Substring(4, 2), 16);
            }
            else if (hex.Length == 8)
            {
                a = Convert.ToByte(hex.Substring(0, 2), 16);
                r = Convert.ToByte(hex.Substring(2, 2), 16);
                g = Convert.ToByte(hex.Substring(4, 2), 16);
                b = Convert.ToByte(hex.Substring(6, 2), 16);
            }

            return System.Windows.Media.Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Makes a new brush for each call and freezes it. A frozen brush cannot be modified and
        /// can be shared across threads, which suits brushes created once and never changed.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            var brush = new SolidColorBrush(ColorFromHex(hex));
            brush.Freeze();
            return brush;
        }  
    }
}
