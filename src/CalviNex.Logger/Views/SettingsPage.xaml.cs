using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CalviNex.Core.Logging;
using CalviNex.Controller;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using UI.ViewKit;

namespace CalviNex.Logger.Views
{
    /// <summary>
    /// 설정 화면 (xaml default 값)
    /// </summary>
    public partial class SettingsPage : System.Windows.Controls.UserControl
    {
        /// <summary>파일 회전 주기의 선택지(분).</summary>
        private static readonly int[] RotateMinutes = { 1, 2, 5, 10, 15, 20, 30, 60, 120, 180, 240, 360, 480, 720, 1440 };
        private double _ctimeMs;  // 연결로 읽은 컨트롤러 주기(ms). 0 = 알 수 없음
        private double _ethernetPeriodMs;  // 이더넷일 때의 수집 주기 (시리얼로 가면 1로 보이지만, 고른 값은 그대로 둔다)
        private readonly ChannelList _dc;
        private readonly ChannelList _async;
        /// <summary>분리선을 끌기 시작할 때 쥔 지점과 그때 패널 크기를 기억한다.</summary>
        private System.Windows.Point _splitStart;
        private double _splitStartSize;
        /// <summary>비동기 초당 횟수를 고칠 때 쓰는 배율(= 비동기 주기 / 폴링 주기). 폴링 주기를 바꾸면 이것으로 초당 횟수를 유지한다.</summary>
        private int _asyncFactor;
        private bool _buildingAsync;

        private static readonly double[] PeriodChoicesMs = { 0.5, 1, 2 };

        private const int ChannelLimit = LoggerConfig.MaxTotalChannels;   // TIME 포함

        private string _path;
        private string _savedSignature;     // 디스크에 저장된 설정의 지문; null이면 비교하지 않는다
        private bool _checking;             // 연결 확인·변수 검사가 도는 동안은 도구를 잠근다 (겹쳐 돌리지 않음)
        private bool _locked;               // 수집 중에는 움직이는 곳을 막고 값을 보여만 준다
        private bool _savedNoticeShown;            // "설정을 저장했습니다" 알림이 떠 있는지

        public event EventHandler Saved;
        public event EventHandler CheckingChanged;  // 확인 중 상태가 바뀔 때

        /// <summary>확인이 도는 동안 — 설정 창은 이 값을 보고 닫기를 막는다.</summary>
        public bool IsChecking { get { return _checking; } }

        public SettingsPage()
        {
            InitializeComponent();
            _dc = new ChannelList(channelGrid, channelView);
            _async = new ChannelList(asyncGrid, asyncView);
            _dc.Rows.CollectionChanged += OnChannelRowsChanged;
            _async.Rows.CollectionChanged += OnAsyncRowsChanged;
            channelView.CellValueChanged += OnChannelCellChanged;
            asyncView.CellValueChanged += OnAsyncCellChanged;
            asyncView.ShowingEditor += OnAsyncShowingEditor;
            _dc.EnableTabDown();
            _async.EnableTabDown();
            BuildChoices();
        }

        /// <summary>표에서 고친 칸의 값이 실제로 달라졌는가</summary>
        private static bool ValueChanged(DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            // Both sides go through invariant strings, and null and "" both read as empty. Opening
            // and closing an empty cell is therefore not a change.
            return !string.Equals(Convert.ToString(e.OldValue, CultureInfo.InvariantCulture),
                                  Convert.ToString(e.Value, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        private ObservableCollection<ChannelRow> _channels { get { return _dc.Rows; } }

        /// <summary>TIME은 고정 행 — 고칠 수 없다</summary>
        private static ChannelRow CreateTimeRow()
        {
            return new ChannelRow { Variable = "TIME", Unit = "tick", Description = Loc.Str("Set_TimeRow_Desc"), IsFixed = true };
        }

        /// <summary>TIME을 뺀 데이터 세트 행 수</summary>
        private int UserChannelCount { get { return _channels.Count(r => !r.IsFixed); } }

        public void Initialize(string configPath)
        {
            _path = configPath;
            ReloadIfClean(null);
        }

        /// <summary>선택지 목록을 만들거나 새 언어로 다시 만든다. 고르던 값은 유지한다.</summary>
        private void BuildChoices()
        {
            var oldType = connectionType.SelectedItem as Choice;
            var oldRotate = rotate.SelectedItem as Choice;
            var oldPeriod = period.SelectedItem as Choice;

            var types = new System.Collections.Generic.List<Choice>
            {
                new Choice("Ethernet", "Ethernet"),
                new Choice("Simulator", Loc.Str("Set_Simulator")),
            };
            var rotates = RotateMinutes
                .Select(m => new Choice(m, RotateText(m)))
                .ToList();

            connectionType.ItemsSource = types;
            rotate.ItemsSource = rotates;
            // The period list is rebuilt around the old selection. The first build has none and
            // falls to 1 ms.
            BuildPeriods(oldPeriod == null ? 0 : (double)oldPeriod.Value);
            BuildAsyncIntervals();

            // This matches by Value because the rebuilt list holds new Choice objects. The values
            // come from the same fixed set, so First always finds one.
            if (oldType != null)
                connectionType.SelectedItem = types.First(c => Equals(c.Value, oldType.Value));
            if (oldRotate != null)
                rotate.SelectedItem = rotates.First(c => Equals(c.Value, oldRotate.Value));
        }

        /// <summary>언어가 바뀌었을 때 — 문구를 새 언어로 다시 만든다. 고친 것은 저장되지 않은 채 그대로 둔다.</summary>
        public void ApplyLanguage()
        {
            BuildChoices();
            foreach (var row in _channels.Where(r => r.IsFixed))
                row.Description = Loc.Str("Set_TimeRow_Desc");
            Renumber();
            UpdateEstimate();
            UpdateAsyncInfo();   // "33컬럼 · 상한 1024" 같은 계산 문구는 값을 새로 만들어야 바뀐다
        }

        /// <summary>세로 분리선 / 오른쪽 묶음 가로 분리선을 끌기 시작할 때 — 지점과 패널 크기를 기억한다.</summary>
        private void OnSplitStart(object sender, DragStartedEventArgs e)
        {
            _splitStart = Mouse.GetPosition(splitHost);
            // The cursor tells which splitter started the drag: SizeWE means the vertical one,
            // anything else the right-hand horizontal one. The two splitters must keep different
            // cursors.
            _splitStartSize = ReferenceEquals(((System.Windows.FrameworkElement)sender).Cursor, System.Windows.Input.Cursors.SizeWE)
                ? leftColumn.ActualWidth
                : dcRow.ActualHeight;
        }

        /// <summary>세로 분리선 — 왼쪽 패널의 너비를 바꾼다.</summary>
        private void OnSplitLeftDrag(object sender, DragDeltaEventArgs e)
        {
            // This measures from the press point rather than summing per-event deltas, so rounding
            // does not build up over a long drag.
            double delta = Mouse.GetPosition(splitHost).X - _splitStart.X;
            // This leaves room for 8 px plus the right column's MinWidth. The outer Max keeps the
            // limit from dropping below MinWidth when the host is narrow.
            double max = Math.Max(leftColumn.MinWidth, splitHost.ActualWidth - 8 - splitHost.ColumnDefinitions[2].MinWidth);
            leftColumn.Width = new System.Windows.GridLength(Math.Max(leftColumn.MinWidth, Math.Min(max, _splitStartSize + delta)));
        }

        /// <summary>오른쪽 묶음 가로 분리선 — 데이터 세트 패널의 높이를 바꾼다. 비동기 패널이 Star로 나머지를 쓴다.</summary>
        private void OnSplitChannelsDrag(object sender, DragDeltaEventArgs e)
        {
            double delta = Mouse.GetPosition(splitHost).Y - _splitStart.Y;
            double max = Math.Max(dcRow.MinHeight, rightHost.ActualHeight - 8 - rightHost.RowDefinitions[2].MinHeight);
            dcRow.Height = new System.Windows.GridLength(Math.Max(dcRow.MinHeight, Math.Min(max, _splitStartSize + delta)));
            // Row 2 is reset to Star so the async panel fills whatever height the data set panel
            // leaves.
            rightHost.RowDefinitions[2].Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        }

        /// <summary>줄 설정의 "데이터 세트 편집" — 보이게만 하지 말고 포커스를 주어 키보드(▲▼·Enter)가 닿게 한다.</summary>
        public void ShowChannels()
        {
            // Background priority lets the grid finish becoming visible before it takes focus.
            Dispatcher.BeginInvoke(new Action(() => channelGrid.Focus()), System.Windows.Threading.DispatcherPriority.Background);
        }


        // 수집이 도는 동안은 값을 중간에 바꿀 수 없다 — 화면은 보이기만 한다
        public void SetLocked(bool locked)
        {
            // Setting the same state again is ignored.
            if (_locked == locked)
                return;
            _locked = locked;

            connectionForm.IsEnabled = !locked;
            channelToolbar.IsEnabled = !locked;
            channelView.AllowEditing = !locked;
            pollInterval.IsEnabled = !locked;
            asyncToolbar.IsEnabled = !locked;
            asyncView.AllowEditing = !locked;
            asyncInterval.IsEnabled = !locked;
            lockBanner.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;

            saveButton.IsEnabled = !locked;
            revertButton.IsEnabled = !locked;
            defaultsButton.IsEnabled = !locked;
        }

        // 실행에서 쓰는 설정(inUse)이 따로 있으면 그 값을 편집한다 — 디스크에서 다시 읽지 않는다
        public void ReloadIfClean(LoggerConfig inUse)
        {
            // With no saved signature yet, the dirty check is skipped and the page always reloads.
            // Once one exists, a null current signature counts as unsaved, so a half-typed number
            // also blocks the reload.
            if (_savedSignature != null && HasUnsavedChanges(postEditor: false))
                return;   // 고치는 중에는 되돌리지 않는다
            Reload(inUse);
        }

        private void Reload(LoggerConfig inUse)
        {
            var cfg = inUse;
            string error = null;
            if (cfg == null)
            {
                try
                {
                    cfg = SettingsStore.LoadOrCreateConfig(_path);
                }
                catch (Exception ex)
                {
                    error = Loc.Format("Set_LoadFailedBanner", ex.Message);
                    cfg = LoggerConfig.CreateDefault();
                }
            }

            // A load error is shown in the error brush. TrySave clears that brush for the saved
            // notice.
            _savedNoticeShown = false;
            messageText.Text = error ?? "";   // 읽기 실패는 여기 띄운다
            messageText.Foreground = StatusPalette.ErrorBrush;
            Load(cfg);
            // The signature is taken right after Load so the freshly shown values become the clean
            // baseline.
            _savedSignature = CurrentSignature(postEditor: false);
            UpdateDirtyIndicator();
        }

        private void Load(LoggerConfig cfg)
        {
            // 저장된 연결 종류를 값으로 고른다
            var types = (System.Collections.Generic.IList<Choice>)connectionType.ItemsSource;
            var type = types.FirstOrDefault(c => string.Equals((string)c.Value, cfg.ConnectionType, StringComparison.OrdinalIgnoreCase));
            // Matching is case-insensitive, and an unknown type falls back to the first entry,
            // Ethernet.
            connectionType.SelectedItem = type ?? types[0];

            controllerIp.EditValue = cfg.ControllerIp;
            controllerPort.EditValue = cfg.ControllerPort;
            // This runs after the connection type is chosen. If choosing the type raises
            // OnConnectionTypeChanged, that handler may store the previously shown period here.
            // This line replaces it with the loaded value before ShowPeriodForType reads it.
            _ethernetPeriodMs = cfg.PeriodMs;
            ShowPeriodForType();

            _channels.Clear();
            // TIME goes in first so it sits at index 0, where Move and the Tab handling keep it.
            _channels.Add(CreateTimeRow());   // TIME은 고정 행 — 저장·복원·초기화에도 항상 들어 둔다
            _dc.Fill(cfg.Channels);

            _async.Rows.Clear();
            _async.Fill(cfg.AsyncChannels ?? new System.Collections.Generic.List<ChannelConfig>());

            dataFolder.EditValue = cfg.DataFolder;
            // 설정 파일은 손으로도 고칠 수 있다 — 목록에 없는 값이면 한 시간을 고른다
            var rotates = (System.Collections.Generic.IList<Choice>)rotate.ItemsSource;
            rotate.SelectedItem = rotates.FirstOrDefault(c => (int)c.Value == cfg.FileRotateMinutes)
                                  ?? rotates.First(c => (int)c.Value == 60);
            byAge.IsChecked = cfg.RetentionByAgeEnabled;
            maxAgeDays.EditValue = cfg.RetentionMaxAgeDays;
            bySize.IsChecked = cfg.RetentionBySizeEnabled;
            maxFolderGb.EditValue = cfg.RetentionMaxFolderGb;

            // 폴링 주기에 대한 비동기 주기의 배율
            _asyncFactor = cfg.PollIntervalMs > 0
                ? Math.Max(1, cfg.AsyncIntervalMs / cfg.PollIntervalMs)
                : 1;
            // The factor is set before the poll interval is written, because writing it can
            // rebuild the async list through OnPollIntervalChanged, which picks poll × factor.
            // Integer division: poll 10 with async 50 gives 5, and async 5 gives 0, which is
            // raised to 1.
            pollInterval.EditValue = cfg.PollIntervalMs;
            BuildAsyncIntervals();

            shortGap.EditValue = cfg.ShortGapMaxSeconds;

            // 다시 읽은 내용은 아직 검증 전이다
            SetConnStatus(ConnState.Unchecked, null);
            // Hidden keeps the pills' space in the layout.
            dcCheckPill.Visibility = Visibility.Hidden;
            asyncCheckPill.Visibility = Visibility.Hidden;

            // 연결 종류에 따라 켤 칸이 달라진다
            UpdateConnectionFields();
            UpdateRetentionFields();
            UpdateEstimate();
            UpdateUsage(cfg.DataFolder);
        }

        /// <summary>화면의 값을 설정 모델로 옮긴다</summary>
        private LoggerConfig Commit()
        {
            var cfg = new LoggerConfig
            {
                ConnectionType = ((Choice)connectionType.SelectedItem).Value.ToString(),
                ControllerIp = Convert.ToString(controllerIp.EditValue).Trim(),
                ControllerPort = Convert.ToInt32(controllerPort.EditValue),
                PeriodMs = IsEthernet ? SelectedPeriodMs : _ethernetPeriodMs,
                DataFolder = Convert.ToString(dataFolder.EditValue).Trim(),
                FileRotateMinutes = (int)((Choice)rotate.SelectedItem).Value,
                RetentionByAgeEnabled = byAge.IsChecked == true,
                RetentionMaxAgeDays = Convert.ToInt32(maxAgeDays.EditValue),
                RetentionBySizeEnabled = bySize.IsChecked == true,
                RetentionMaxFolderGb = Convert.ToDouble(maxFolderGb.EditValue),
                PollIntervalMs = Convert.ToInt32(pollInterval.EditValue),
                ShortGapMaxSeconds = Convert.ToInt32(shortGap.EditValue),
                AsyncIntervalMs = SelectedAsyncIntervalMs,
            };
            cfg.Channels.AddRange(_dc.ToConfig());
            cfg.AsyncChannels.AddRange(_async.ToConfig());
            return cfg;
        }

        /// <summary>저장한 것과 다르면 true — 창이 닫히려 할 때 묻는 데 쓴다</summary>
        public bool HasUnsavedChanges(bool postEditor)
        {
            // Null equals null, so if both signatures are null this reports no changes.
            return _savedSignature != CurrentSignature(postEditor);
        }

        /// <summary>"저장되지 않음" 표시를 지문 비교로 그린다</summary>
        public void UpdateDirtyIndicator()
        {
            bool dirty = !_locked && HasUnsavedChanges(postEditor: false);   // 수집 중에는 막아 두었으니 비교도 하지 않는다
            dirtyText.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;

            // "설정을 저장했습니다" 알림은 고친 것이 없는 동안에만 남긴다 —
            // 저장 후 다시 고치면 알림이 더는 맞지 않는다
            if (dirty && _savedNoticeShown)
            {
                _savedNoticeShown = false;
                messageText.Text = "";
            }
        }

        // 화면 값의 지문 — 저장한 것과 비교해 고친 것이 있는지 본다
        private string CurrentSignature(bool postEditor)
        {
            if (postEditor)
            {
                channelView.PostEditor();
                asyncView.PostEditor();
            }
            LoggerConfig c;
            try
            {
                c = Commit();
            }
            catch (Exception)
            {
                // Null never equals a stored signature, so while any field cannot be converted the
                // page reads as changed.
                return null;   // 숫자가 비어 있는 등 만들 수 없는 상태 — 저장 버튼에서 원인을 말해 준다
            }
            // Doubles use "R" and everything uses invariant culture, so the same values give the
            // same string in any locale. TIME is not in c.Channels, so rewriting its description
            // on a language change does not mark the page changed.
            return string.Join("|",
                c.ConnectionType, c.ControllerIp, c.ControllerPort.ToString(CultureInfo.InvariantCulture),
                c.PeriodMs.ToString("R", CultureInfo.InvariantCulture), c.DataFolder,
                c.FileRotateMinutes.ToString(CultureInfo.InvariantCulture),
                c.RetentionByAgeEnabled, c.RetentionMaxAgeDays.ToString(CultureInfo.InvariantCulture),
                c.RetentionBySizeEnabled, c.RetentionMaxFolderGb.ToString("R", CultureInfo.InvariantCulture),
                c.PollIntervalMs.ToString(CultureInfo.InvariantCulture),
                c.ShortGapMaxSeconds.ToString(CultureInfo.InvariantCulture),
                string.Join(";", c.Channels.Select(ch => ch.Variable + "," + ch.Unit + "," + ch.Description)),
                c.AsyncIntervalMs.ToString(CultureInfo.InvariantCulture),
                string.Join(";", c.AsyncChannels.Select(ch => ch.Variable + "," + ch.Unit + "," + ch.Description
                    + "," + ch.Type + "," + ch.Index1 + "," + ch.Index2 + "," + ch.Size)));
        }

        /// <summary>화면의 값을 검사해 저장한다</summary>
        public bool TrySave()
        {
            var owner = Window.GetWindow(this);
            var caption = Loc.Str("Set_Title");

            // 표에서 고치는 중인 칸은 그 전까지 반영되지 않는다
            _dc.PostEditor();
            _async.PostEditor();
            LoggerConfig cfg;
            try
            {
                cfg = Commit();
            }
            catch (Exception ex)   // 숫자가 비어 있으면 여기서 난다 — 창이 다운되지 않게 잡아 둔다
            {
                DXMessageBox.Show(owner, ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var errors = cfg.Validate();
            if (errors.Count > 0)
            {
                DXMessageBox.Show(owner, Loc.Str("Set_Invalid") + "\n\n• " + string.Join("\n• ", errors),
                    caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                SettingsStore.SaveConfig(_path, cfg);
            }
            catch (Exception ex)
            {
                DXMessageBox.Show(owner, Loc.Format("Set_SaveFailed", ex.Message),
                    caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // Editors were already closed above, so this signature matches the configuration just
            // written.
            _savedSignature = CurrentSignature(postEditor: false);
            messageText.ClearValue(TextBlock.ForegroundProperty);
            messageText.Text = Loc.Str("Set_Saved");
            _savedNoticeShown = true;
            UpdateDirtyIndicator();
            Saved?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>되돌리면 지금 화면에 고친 것을 모두 버린다 — 창을 닫을 때 저장 여부를 묻는 데 쓴다</summary>
        public bool ResolveUnsaved()
        {
            var answer = DXMessageBox.Show(Window.GetWindow(this), Loc.Str("Set_UnsavedPrompt"), Loc.Str("Set_Title"),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            // A failed save returns false, so the window stays open.
            if (answer == MessageBoxResult.Yes)
                return TrySave();
            if (answer == MessageBoxResult.No)
            {
                // Answering No reloads from disk, discarding the edits, and lets the close go
                // ahead.
                Reload(null);
                return true;
            }
            // Cancel, or closing the box, which defaults to Cancel, keeps the window open.
            return false;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (TrySave())
                DXMessageBox.Show(Window.GetWindow(this), Loc.Str("Set_Saved"), Loc.Str("Set_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnRevert(object sender, RoutedEventArgs e)
        {
            Reload(null);
        }

        private void OnRestoreDefaults(object sender, RoutedEventArgs e)
        {
            if (DXMessageBox.Show(Window.GetWindow(this), Loc.Str("OptionsDefaultsConfirm"), Loc.Str("Set_Title"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // This calls Load, not Reload, so the saved signature stays. The defaults are compared
            // with what is on disk and count as unsaved until saved.
            Load(LoggerConfig.CreateDefault());
        }

        // ──────────────────────────────────────────────
        // 연결
        // ──────────────────────────────────────────────

        private bool IsEthernet
        {
            get
            {
                // A null selection, before the list is filled, counts as Ethernet.
                var c = connectionType.SelectedItem as Choice;
                return c == null || string.Equals((string)c.Value, "Ethernet", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void OnConnectionTypeChanged(object sender, EditValueChangedEventArgs e)
        {
            // 시리얼로 가면 주기칸을 1로만 보여 주지만, 고른 값은 따로 보관해 이더넷으로 돌아올 때 다시 보여 준다
            if (e.OldValue is Choice oldType && string.Equals((string)oldType.Value, "Ethernet", StringComparison.OrdinalIgnoreCase)
                && SelectedPeriodMs > 0)
                _ethernetPeriodMs = SelectedPeriodMs;

            _ctimeMs = 0;   // 다른 종류는 주기 값 자체가 다르다 — 바꾸는 순간 허용 주기가 어긋나므로 모른다로 둔다
            // Handlers wired in XAML can run while InitializeComponent is still assigning named
            // elements, and this null check covers that.
            if (connStatus != null)
                SetConnStatus(ConnState.Unchecked, null);
            UpdateConnectionFields();
            // With _ctimeMs at 0, IsMultipleOf accepts every choice, so the full period list comes
            // back.
            ShowPeriodForType();
        }

        /// <summary>연결에 들어가는 값을 바꾸면 확인 전으로 돌린다.</summary>
        private void OnConnectionFieldChanged(object sender, EditValueChangedEventArgs e)
        {
            // During a check the status shows Checking, and the check's own result must not be
            // replaced by Unchecked.
            if (connStatus != null && !_checking)   // 확인이 도는 동안에는 건드리지 않는다
                SetConnStatus(ConnState.Unchecked, null);
        }

        private void SetConnStatus(ConnState state, string detail)
        {
            switch (state)
            {
                case ConnState.Checking: connLamp.Fill = StatusPalette.BusyBrush; connStatus.Text = Loc.Str("Set_Conn_Checking"); break;
                case ConnState.Ok: connLamp.Fill = StatusPalette.OkBrush; connStatus.Text = Loc.Str("Set_Conn_Ok"); break;
                case ConnState.Warn: connLamp.Fill = StatusPalette.BusyBrush; connStatus.Text = Loc.Str("Set_Conn_Warn"); break;
                case ConnState.Failed: connLamp.Fill = StatusPalette.ErrorBrush; connStatus.Text = Loc.Str("Set_Conn_Failed"); break;
                default: connLamp.Fill = StatusPalette.IdleBrush; connStatus.Text = Loc.Str("Set_Conn_Unchecked"); break;
            }
            connStatus.ToolTip = detail;

            connectionResult.Text = detail ?? "";
            connectionResult.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            if (state == ConnState.Failed)
                connectionResult.Foreground = StatusPalette.ErrorBrush;
            else if (state == ConnState.Warn)
                connectionResult.Foreground = StatusPalette.BusyBrush;
            else
                connectionResult.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>시리얼에서는 IP·Port가 쓰이지 않는다 — 못 쓰는 칸을 켜 두지 않는다</summary>
        private void UpdateConnectionFields()
        {
            controllerIp.IsEnabled = IsEthernet;
            controllerPort.IsEnabled = IsEthernet;
            period.IsEnabled = IsEthernet;
        }

        private void ShowPeriodForType()
        {
            BuildPeriods(IsEthernet ? _ethernetPeriodMs : 1);
        }

        /// <summary>이 창에서 고친 연결로만 이어 본다 — 디스크에서 다시 읽지도, 실행 중인 쪽을 건드리지도 않는다</summary>
        private Func<AcsClient> Connector()
        {
            var type = IsEthernet ? AcsConnectionType.Ethernet : AcsConnectionType.Simulator;
            string ip = Convert.ToString(controllerIp.EditValue).Trim();
            int port = Convert.ToInt32(controllerPort.EditValue);

            // Values are captured now so the background thread never reads the editors.
            return () =>
                   {
                       var client = new AcsClient();
                       client.Connect(type, ip, port);
                       return client;
                   };
        }

        private async void OnCheckConnection(object sender, RoutedEventArgs e)
        {
            if (_checking || _locked) return;   // 수집 중 버튼이 비활성화되지만 만약을 대비 (변수 검사와 같은 보호)

            SetChecking(true);
            SetConnStatus(ConnState.Checking, null);

            // This is captured before BuildPeriods below may move the selection to a period the
            // controller supports. Any difference is reported as an adjustment.
            double requested = SelectedPeriodMs;
            // ChannelCountForDc is at least 1, so rows is at least 2 even with an empty data set.
            int rows = ChannelCountForDc() + 1;   // 데이터 세트의 행 수 + TIME
            try
            {
                // Connector reads the editors here on the UI thread, inside the try. A port that
                // will not convert therefore ends in the Failed state instead of escaping the
                // async void handler.
                var connect = Connector();
                var result = await Task.Run(() =>
                {
                    // This runs on a pool thread, and the client is disposed as soon as the three
                    // reads return.
                    using (var client = connect())
                        return (Fw: client.FirmwareVersion(), Ctime: client.ReadCtime(), Xarr: client.ReadXarrsize());
                });

                // 그 시점의 주기 — BuildPeriods는 이 값으로 고를 항목을 거른다
                _ctimeMs = result.Ctime;
                BuildPeriods(requested);
                // 전체 배열을 행마다 고르게 나눈다
                int frame = result.Xarr / rows;
                // Integer division: an array of 10000 over 4 rows gives frames of 2500. At 0.5 ms
                // that is 1.25 s, which is under 2 s, so a ring warning is added.
                double limitSeconds = frame * SelectedPeriodMs / 1000.0;   // ms → s

                var notes = new System.Collections.Generic.List<string>
                    {
                        Loc.Format("Set_ConnOk", result.Fw, result.Ctime, result.Xarr, rows, frame, limitSeconds)
                    };

                // 고른 주기가 컨트롤러 주기에 맞게 바뀌었는지
                bool adjusted = Math.Abs(SelectedPeriodMs - requested) >= 1e-9;
                // The 1e-9 tolerance absorbs floating-point noise between the two doubles.
                if (adjusted)
                    notes.Add(Loc.Format("Set_PeriodAdjusted", requested, SelectedPeriodMs, result.Ctime));

                if (limitSeconds < 2)
                    notes.Add(Loc.Format("Set_RingShort", limitSeconds));

                bool warn = adjusted || limitSeconds < 2;
                SetConnStatus(warn ? ConnState.Warn : ConnState.Ok, string.Join("\n", notes));
            }
            catch (Exception ex)
            {
                SetConnStatus(ConnState.Failed, Loc.Format("Set_ConnFailed", ex.Message));
            }
            finally
            {
                SetChecking(false);
            }
        }

        /// <summary>데이터 세트(TIME 제외)에 있는 칸 개수 — 이더넷 버퍼를 행마다 나누는 기준</summary>
        private int ChannelCountForDc()
        {
            // Unlike UserChannelCount, blank rows are not counted here. The floor of 1 keeps the
            // estimate and the buffer split working on an empty data set.
            return Math.Max(1, _channels.Count(r => !r.IsFixed && !string.IsNullOrWhiteSpace(r.Variable)));
        }

        // ──────────────────────────────────────────────
        // 변수 검사
        // ──────────────────────────────────────────────

        /// <summary>채운 칸 수와 초과를 알린다</summary>
        private void Renumber()
        {
            int used = UserChannelCount + 1;   // + TIME
            channelCount.Text = Loc.Format("Set_ChannelCount", used, ChannelLimit);
            SetBar(channelFill, used / (double)ChannelLimit);
            // Reaching the limit exactly shows orange, and going over shows as an error.
            channelFill.Background = used > ChannelLimit ? StatusPalette.ErrorBrush
                : used == ChannelLimit ? (Brush)FindResource("Orange")
                : (Brush)FindResource("AccentBrush");
            channelMaxTag.Visibility = used >= ChannelLimit ? Visibility.Visible : Visibility.Collapsed;
            // 가득 차서 넘으면 추가 버튼을 막고(OnAddChannel) 저장에서도 다시 막는다(Commit→Validate)
            if (used > ChannelLimit)
                channelCount.Foreground = StatusPalette.ErrorBrush;
            else
                channelCount.ClearValue(TextBlock.ForegroundProperty);
        }

        private void OnAddChannel(object sender, RoutedEventArgs e)
        {
            _dc.PostEditor();
            // TIME takes one of the ChannelLimit places, so user rows stop at ChannelLimit - 1.
            // UserChannelCount includes blank rows, so empty rows also use up the limit.
            if (UserChannelCount >= ChannelLimit - 1)
            {
                DXMessageBox.Show(Window.GetWindow(this), Loc.Format("Set_MaxChannels", ChannelLimit),
                    Loc.Str("Set_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _dc.AddAfterSelection();
        }
        private void OnRemoveChannel(object sender, RoutedEventArgs e) { _dc.RemoveSelected(); }
        private void OnMoveUp(object sender, RoutedEventArgs e) { _dc.Move(-1); }
        private void OnMoveDown(object sender, RoutedEventArgs e) { _dc.Move(+1); }

        // 데이터 세트 행이 바뀌면 개수·추정을 다시 그리고 전의 검사 결과를 감춘다
        private void OnChannelRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Renumber();
            UpdateEstimate();
            dcCheckPill.Visibility = Visibility.Hidden;
        }

        // 변수 이름을 고치면 전의 검사 결과를 감추고, 채운 칸 수가 바뀌니 추정도 다시 그린다
        private void OnChannelCellChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "Variable" && ValueChanged(e))
            {
                dcCheckPill.Visibility = Visibility.Hidden;
                UpdateEstimate();
            }
        }

        /// <summary>진단 변수 검사 — 입력한 변수를 따로 검사하지 않고 진단 요청 하나에 합쳐 보낸다</summary>
        private void OnCheckVariables(object sender, RoutedEventArgs e)
        {
            // Variable is non-blank here because CheckVariables passes only rows with a filled
            // Variable.
            CheckVariables(_dc, dcCheckPill, dcCheckText, r => new[] { r.Variable.Trim() });
        }

        /// <summary>행의 변수칸들을 진단 요청 하나에 합쳐 검사한다 — 무엇을 쓰는지는 호출하는 쪽(expressionsOf)이 정한다:
        /// 데이터 세트는 변수칸, 비동기는 AsyncLayout.CheckExpressions(칸 모양별로 다르다)</summary>
        private async void CheckVariables(ChannelList list, Border pill, TextBlock pillText, Func<ChannelRow, System.Collections.Generic.IList<string>> expressionsOf)
        {
            if (_checking || _locked) return;
            list.PostEditor();
            var rows = list.Rows.Where(r => !r.IsFixed && !string.IsNullOrWhiteSpace(r.Variable)).ToList();
            // With nothing to check, this returns before SetChecking, so the buttons and the
            // previous pill stay as they are.
            if (rows.Count == 0) return;

            SetChecking(true);
            ShowPill(pill, pillText, Loc.Str("Set_Conn_Checking"), StatusPalette.BusyBrush, null);
            foreach (var row in rows)
                row.SetCheck(CheckState.Busy);

            var expressions = rows.Select(expressionsOf).ToList();   // 화면 접근은 UI 스레드에서

            try
            {
                // A name repeated across rows, in any letter case, is sent only once.
                var names = expressions.SelectMany(a => a).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var connect = Connector();
                var invalid = await Task.Run(() =>
                {
                    using (var client = connect())
                        return client.FindInvalidVariables(names);
                });

                // 찾지 못한 이름 — ": " 앞부분이 보낸 이름이다
                var bad = new System.Collections.Generic.HashSet<string>(
                    invalid.Select(s => s.Split(new[] { ": " }, 2, StringSplitOptions.None)[0]),
                    StringComparer.OrdinalIgnoreCase);

                int wrong = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    // A row is bad if any one of its expressions came back, and an async row can
                    // send several. The set keys on the text before the first ": ", so an entry
                    // like "X: reason" matches X.
                    bool isBad = expressions[i].Any(bad.Contains);
                    if (isBad) wrong++;
                    rows[i].SetCheck(isBad ? CheckState.Bad : CheckState.Ok);
                }

                // The pill counts bad rows, while the tooltip counts and lists the entries the
                // controller returned.
                if (wrong == 0)
                    ShowPill(pill, pillText, Loc.Format("Set_CheckPill_Ok", rows.Count),
                        StatusPalette.OkBrush, Loc.Format("Set_VarsOk", rows.Count));
                else
                    ShowPill(pill, pillText, Loc.Format("Set_CheckPill_Bad", wrong),
                        StatusPalette.ErrorBrush, Loc.Format("Set_VarsBad", invalid.Count, string.Join(", ", invalid)));
            }
            catch (Exception ex)
            {
                // Busy marks are cleared so no row keeps "…" after a failed check.
                foreach (var row in rows)
                    row.SetCheck(CheckState.None);
                ShowPill(pill, pillText, Loc.Str("Set_CheckPill_Failed"), StatusPalette.ErrorBrush,
                    Loc.Format("Set_ConnFailed", ex.Message));
            }
            finally
            {
                // This runs on every path, so the buttons unlock and CheckingChanged fires even
                // after an error.
                SetChecking(false);
            }
        }

        /// <summary>채움 막대의 비율을 0~1로 맞춰 가로로 늘인다</summary>
        private static void SetBar(Border fill, double ratio)
        {
            ((System.Windows.Media.ScaleTransform)fill.RenderTransform).ScaleX = double.IsNaN(ratio) ? 0 : Math.Max(0, Math.Min(1, ratio));
        }

        /// <summary>검사 결과 알약 — 값·글씨색·배경·툴팁을 함께</summary>
        private static void ShowPill(Border pill, TextBlock text, string value, Brush brush, string tip)
        {
            text.Text = value;
            text.Foreground = brush;
            pill.Background = StatusPalette.Tint(brush, StatusPalette.TintAlpha);
            pill.ToolTip = tip;
            pill.Visibility = Visibility.Visible;
        }

        /// <summary>확인·검사 중에는 단추를 잠근다 — 연결을 두 개 잡아 겹쳐 돌지 않게</summary>
        private void SetChecking(bool on)
        {
            _checking = on;
            checkConnectionButton.IsEnabled = !on;
            checkVariablesButton.IsEnabled = !on;
            checkAsyncButton.IsEnabled = !on;
            CheckingChanged?.Invoke(this, EventArgs.Empty);
        }

        // ──────────────────────────────────────────────
        // 비동기
        // ──────────────────────────────────────────────

        /// <summary>
        /// 종류를 바꾸면 안 쓰이는 칸을 비운다 — 숨기는 것만으로는 남은 값이 진단 요청에 끼어들기 때문에.
        /// 비어 있는 시작 위치와 크기에는 기본값을 채운다.
        /// </summary>
        private static void OnAsyncTypeChanged(ChannelRow row)
        {
            if (row.IsVector)
            {
                row.Index2 = null;
                row.Index1 = row.Index1 ?? 0;
                row.Size = row.Size ?? 2;
            }
            else
            {
                row.Size = null;
            }
        }

        // 비동기 행이 바뀌면 칸 수를 다시 세고 전의 검사 결과를 감춘다
        private void OnAsyncRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateAsyncInfo();
            asyncCheckPill.Visibility = Visibility.Hidden;
        }

        // 비동기 칸을 고치면 — 종류면 안 쓰는 칸을 비우고, 설명·단위가 아니면 전의 검사 결과를 지운다
        private void OnAsyncCellChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            if (!ValueChanged(e))
                return;
            if (e.Column.FieldName == "Type")
                OnAsyncTypeChanged((ChannelRow)e.Row);
            UpdateAsyncInfo();
            // Edits to Description or Unit keep the row's check result.
            if (e.Column.FieldName != "Description" && e.Column.FieldName != "Unit")
            {
                ((ChannelRow)e.Row).SetCheck(CheckState.None);
                asyncCheckPill.Visibility = Visibility.Hidden;
            }
        }

        // 벡터는 두 번째 인덱스를, 벡터가 아니면 크기를 편집하지 않는다
        private void OnAsyncShowingEditor(object sender, DevExpress.Xpf.Grid.ShowingEditorEventArgs e)
        {
            var row = asyncGrid.GetRow(e.RowHandle) as ChannelRow;
            if (row == null)
                return;
            if (e.Column.FieldName == "Index2" && row.IsVector)
                e.Cancel = true;
            if (e.Column.FieldName == "Size" && !row.IsVector)
                e.Cancel = true;
        }

        // ── 비동기 툴바 (데이터 세트와 같은 구조 — 같은 배치로 보이게 한다) ──
        private void OnAddAsync(object sender, RoutedEventArgs e)       { _async.PostEditor(); _async.AddAfterSelection(); }
        private void OnRemoveAsync(object sender, RoutedEventArgs e)    { _async.RemoveSelected(); }
        private void OnMoveAsyncUp(object sender, RoutedEventArgs e)    { _async.Move(-1); }
        private void OnMoveAsyncDown(object sender, RoutedEventArgs e)  { _async.Move(+1); }

        private void OnCheckAsyncVariables(object sender, RoutedEventArgs e)
        {
            CheckVariables(_async, asyncCheckPill, asyncCheckText, r => AsyncLayout.CheckExpressions(ChannelList.ToConfig(r)));
        }

        // ── 비동기 주기 ──

        /// <summary>현재 고른 비동기 주기(ms). 고른 것이 없으면 모른다는 뜻으로 0</summary>
        private int SelectedAsyncIntervalMs
        {
            get
            {
                var c = asyncInterval.SelectedItem as Choice;
                return c == null ? 0 : (int)c.Value;
            }
        }

        /// <summary>지금 칸에 적힌 폴링 주기(ms) — 숫자가 이상하면 0을 돌려준다.</summary>
        private int CurrentPollIntervalMs
        {
            get
            {
                try { return Convert.ToInt32(pollInterval.EditValue); }
                catch { return 0; }
            }
        }

        /// <summary>폴링 주기 칸에 적힌 대로 비동기 선택지를 만든다. 직전 배율에 맞는 값을 골라 초당 횟수를 유지한다.
        /// 고른 비동기 주기를 바꾸는 쪽은 여기로 들어오지 않는다(OnAsyncIntervalChanged가 배율을 직접 바꾼다)</summary>
        private void BuildAsyncIntervals()
        {
            // Example: with factor 5 and poll changed from 10 to 20 ms, this picks the 100 ms item
            // if the list offers it, otherwise the first item.
            int poll = CurrentPollIntervalMs;
            var items = LoggerConfig.AsyncIntervalChoices(poll)
                .Select(ms => new Choice(ms, Loc.Format("Set_Fmt_AsyncEvery", ms / poll, ms)))
                .ToList();

            // The flag stops OnAsyncIntervalChanged from taking the factor from the fallback first
            // item. A poll interval whose list lacks poll × factor therefore does not lose the
            // factor, and going back to the old poll interval picks the old async interval again.
            _buildingAsync = true;
            try
            {
                asyncInterval.ItemsSource = items;
                // 직전 배율에 해당하는 값을 고른다 (같은 값이 없으면 첫 항목)
                asyncInterval.SelectedItem = items.FirstOrDefault(c => (int)c.Value == poll * _asyncFactor)
                                             ?? items.FirstOrDefault();
            }
            finally
            {
                _buildingAsync = false;
            }
            UpdateAsyncInfo();
        }

        private void OnPollIntervalChanged(object sender, EditValueChangedEventArgs e)
        {
            if (asyncInterval == null) return;   // 화면이 만들어지기 전
            BuildAsyncIntervals();
        }

        /// <summary>비동기 주기를 고르면 배율을 잰다 — 폴링 주기를 바꿀 때 초당 횟수를 유지하는 데 쓴다</summary>
        private void OnAsyncIntervalChanged(object sender, EditValueChangedEventArgs e)
        {
            // Poll is 0 when the poll box holds text that will not convert, and the factor is then
            // left as it was.
            int poll = CurrentPollIntervalMs;
            int target = SelectedAsyncIntervalMs;
            if (_buildingAsync || poll <= 0 || target <= 0) return;
            // Integer division: poll 20 and target 50 give 2, so a later poll change looks for
            // poll × 2, not 50 ms.
            _asyncFactor = target / poll;
        }

        /// <summary>비동기 칸 수를 세어 보이고, 상한(1024)을 넘으면 붉게 그린다</summary>
        private void UpdateAsyncInfo()
        {
            if (asyncColumnsText == null) return;   // 화면이 만들어지기 전

            var rows = _async.ToConfig().Where(c => !string.IsNullOrWhiteSpace(c.Variable)).ToList();
            int columns = AsyncLayout.ColumnCount(rows);
            const int maxColumns = AsyncLayout.MaxColumns;

            if (rows.Count == 0)
            {
                asyncColumnsText.Text = Loc.Str("Set_AsyncOff");
                asyncColumnsText.ClearValue(TextBlock.ForegroundProperty);
                asyncColumnsPill.ClearValue(Border.BackgroundProperty);
                return;
            }

            asyncColumnsText.Text = Loc.Format("Set_AsyncColumns", columns);
            asyncColumnsPill.ToolTip = Loc.Format("Set_AsyncColumns_Tip", maxColumns);
            if (columns > maxColumns)
            {
                asyncColumnsText.Foreground = StatusPalette.ErrorBrush;
                asyncColumnsPill.Background = StatusPalette.Tint(StatusPalette.ErrorBrush, StatusPalette.TintAlpha);
            }
            else
            {
                asyncColumnsText.ClearValue(TextBlock.ForegroundProperty);
                asyncColumnsPill.ClearValue(Border.BackgroundProperty);
            }
        }

        // ──────────────────────────────────────────────
        // 주기 · 보관
        // ──────────────────────────────────────────────

        private double SelectedPeriodMs
        {
            get
            {
                var c = period.SelectedItem as Choice;
                return c == null ? 0 : (double)c.Value;
            }
        }

        /// <summary>컨트롤러가 이 주기로 돌 수 있는가 — 주기는 CTime의 정수배여야 한다</summary>
        private static bool IsMultipleOf(double periodMs, double ctimeMs)
        {
            if (ctimeMs <= 0) return true;          // 모른다
            double ratio = periodMs / ctimeMs;
            // Examples: CTime 0.5 accepts 0.5, 1 and 2. CTime 1 drops 0.5 as shorter than one
            // cycle. CTime 0.75 accepts none, and BuildPeriods then shows the full list. The 1e-9
            // lets a period equal to CTime pass despite float error.
            return periodMs >= ctimeMs - 1e-9 && Math.Abs(ratio - Math.Round(ratio)) <= 1e-6;
        }

        private void BuildPeriods(double wantMs)
        {
            var items = PeriodChoicesMs
                .Where(p => IsMultipleOf(p, _ctimeMs))
                .Select(p => new Choice(p, PeriodText(p)))
                .ToList();

            // 다 걸러져 비면 목록 전체를 보인다
            if (items.Count == 0)
                items = PeriodChoicesMs.Select(p => new Choice(p, PeriodText(p))).ToList();

            // The negated test also turns NaN into 1 ms, since every comparison with NaN is false.
            if (!(wantMs > 0))
                wantMs = 1;

            period.ItemsSource = items;
            // The nearest choice wins, and ties go to the shorter period: wanting 1.5 with 1 and 2
            // available picks 1.
            period.SelectedItem = items.OrderBy(c => Math.Abs((double)c.Value - wantMs)).ThenBy(c => (double)c.Value).First();
        }

        /// <summary>"0.5 ms · 2 kHz" 식</summary>
        private static string PeriodText(double ms)
        {
            // Examples: 0.5 ms gives "0.5 ms · 2 kHz", and 2 ms gives "2.0 ms · 500 Hz".
            double hz = 1000 / ms;
            string freq = hz >= 1000 ? (hz / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " kHz"
                                     : hz.ToString("0", CultureInfo.InvariantCulture) + " Hz";
            return ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms · " + freq;
        }

        internal static string RotateText(int minutes)
        {
            // 60 and 1440 are checked before the general hour rule so they get their own wording.
            // 120 reads as 2 hours, and 15 as 15 minutes.
            if (minutes == 60) return Loc.Str("Set_Rotate_Hourly");
            if (minutes == 1440) return Loc.Str("Set_Rotate_Daily");
            if (minutes % 60 == 0) return Loc.Format("Set_Rotate_Hours", minutes / 60);
            return Loc.Format("Set_Rotate_Minutes", minutes);
        }

        // 주기를 바꾸면 용량 추정도 다시 그린다
        private void OnEstimateInputChanged(object sender, EditValueChangedEventArgs e)
        {
            UpdateEstimate();
        }

        private void UpdateEstimate()
        {
            if (estimate == null) return;   // 화면이 만들어지기 전
            double ms = SelectedPeriodMs;
            if (ms <= 0) { estimate.Text = "-"; return; }

            int rows = ChannelCountForDc() + 1;   // + TIME
            // Example: 4 channels plus TIME at 1 ms give 5 × 8 × 1000 × 3600 = 144,000,000 bytes
            // per hour and 3,456,000,000 per day, before conversion to GB.
            double bytesPerHour = rows * 8.0 * (1000.0 / ms) * 3600.0;   // 칸마다 double 8바이트
            estimate.Text = Loc.Format("Set_EstimateText", bytesPerHour / Services.DataFolderUsage.BytesPerGb, bytesPerHour * 24 / Services.DataFolderUsage.BytesPerGb,
                1000.0 / ms, rows - 1);
        }

        private void OnRetentionToggled(object sender, EditValueChangedEventArgs e)
        {
            UpdateRetentionFields();
            ShowUsage();   // 한도 막대는 용량 규칙이 켜져 있을 때만 보인다
        }

        /// <summary>한도칸 값이 바뀌면 바와 "사용 중" 글자를 그 수치로 다시 그린다.</summary>
        private void OnMaxFolderChanged(object sender, EditValueChangedEventArgs e) { ShowUsage(); }

        private void UpdateRetentionFields()
        {
            maxAgeDays.IsEnabled = byAge.IsChecked == true;
            maxFolderGb.IsEnabled = bySize.IsChecked == true;
        }

        // ──────────────────────────────────────────────
        // 데이터 폴더 용량
        // ──────────────────────────────────────────────

        private double? _usageGb;        // 마지막으로 잰 값
        private string _usageError;      // 재기 실패한 이유
        private int _usageRun;           // 마지막으로 시작한 측정 — 늦게 끝난 이전 측정은 버린다

        private async void UpdateUsage(string folder)
        {
            // Each call takes a new number, and a result that finishes after a newer call started
            // is dropped. Only the latest folder is ever shown.
            int run = ++_usageRun;
            // Both are cleared before the await, so ShowUsage shows neither the old folder's size
            // nor its error while measuring.
            _usageGb = null;
            _usageError = null;
            usageText.Text = "…";

            try
            {
                long bytes = await System.Threading.Tasks.Task.Run(() => CalviNex.Logger.Services.DataFolderUsage.Bytes(folder));
                if (run != _usageRun) return;
                _usageGb = bytes / Services.DataFolderUsage.BytesPerGb;
            }
            catch (Exception ex)
            {
                if (run != _usageRun) return;
                _usageError = ex.Message;
            }
            ShowUsage();
        }

        private void ShowUsage()
        {
            if (usageText == null) return;

            // 잰 폴더를 항상 확인할 수 있게 한다
            usageText.ToolTip = Convert.ToString(dataFolder.EditValue);

            if (_usageError != null)
            {
                usageText.Text = _usageError;
                SetBar(usageFill, 0);
                return;
            }
            if (_usageGb == null) return;

            double limit = 0;
            // A limit that will not convert counts as 0, which hides the bar.
            try { limit = Convert.ToDouble(maxFolderGb.EditValue); } catch { }
            bool shown = bySize.IsChecked == true && limit > 0;

            usageText.Text = shown ? Loc.Format("Set_Fmt_UsageOf", _usageGb.Value, limit)
                                   : Loc.Format("Set_Fmt_Usage", _usageGb.Value);
            SetBar(usageFill, shown ? _usageGb.Value / limit : 0);
            // Hidden rather than Collapsed keeps the layout from jumping.
            usageBar.Visibility = shown ? Visibility.Visible : Visibility.Hidden;

            // Example: a 100 GB limit with 92 GB used fills the bar to 0.92 and switches to the
            // busy colour, since 92 ≥ 90.
            usageFill.Background = shown && _usageGb.Value >= limit * 0.9 ? StatusPalette.BusyBrush : (Brush)FindResource("AccentBrush");
        }

        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            string current = Convert.ToString(dataFolder.EditValue);
            var dlg = new DevExpress.Xpf.Dialogs.DXFolderBrowserDialog
            {
                Description = Loc.Str("Set_DataFolder"),
                SelectedPath = DialogStart.Folder(current),
                ShowNewFolderButton = true,
            };
            if (!dlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) return;

            dataFolder.EditValue = dlg.SelectedPath;
            UpdateUsage(dlg.SelectedPath);
        }

        /// <summary>채널 표(데이터 세트·비동기)의 행 하나 — DevExpress 표가 칸 편집을 거쳐 행을 직접 바꾼다</summary>
        public sealed class ChannelRow : INotifyPropertyChanged
        {
            private int _index;
            private string _check;

            /// <summary>1부터 매긴 샘플 번호 — 화면에만 두고, 저장은 행 순서대로 한다</summary>
            public int Index { get => _index; set { _index = value; Raise(nameof(Index)); } }
            public string Variable { get; set; }
            public string Unit { get; set; }

            // 검사 표시 — 글자와 색은 CheckState를 보고 정한다. 검사 없을 때는 아무것도 그리지 않는다
            public string Check { get => _check; private set { _check = value; Raise(nameof(Check)); } }
            public CheckState CheckState { get; private set; }
            public bool HasCheck => CheckState != CheckState.None;
            public Brush CheckBrush => CheckState == CheckState.Ok ? StatusPalette.OkBrush
                                     : CheckState == CheckState.Bad ? StatusPalette.ErrorBrush
                                     : StatusPalette.IdleBrush;
            /// <summary>검사 칸의 배경(빛깔 36/255)</summary>
            public Brush CheckBack => StatusPalette.Tint(CheckBrush, StatusPalette.TintAlpha);

            public void SetCheck(CheckState state)
            {
                CheckState = state;
                Check = state == CheckState.Ok ? Loc.Str("Set_Check_Ok")
                      : state == CheckState.Bad ? Loc.Str("Set_Check_NotFound")
                      : state == CheckState.Busy ? "…"
                      : null;
                // HasCheck, CheckBrush and CheckBack are computed from CheckState, so each needs
                // its own notification.
                Raise(nameof(CheckState));
                Raise(nameof(HasCheck));
                Raise(nameof(CheckBrush));
                Raise(nameof(CheckBack));
            }

            /// <summary>
            /// This raises change notification so the TIME row's description refreshes when
            /// ApplyLanguage rewrites it.
            /// </summary>
            public string Description { get => _description; set { _description = value; Raise(nameof(Description)); } }

            private string _description;
            private AsyncKind _type;

            /// <summary>비동기 행의 칸 모양 — 한 줄 배열이거나 벡터다.</summary>
            public AsyncKind Type
            {
                get => _type;
                set
                {
                    _type = value;
                    Raise(nameof(Type));
                    Raise(nameof(IsVector));   // 편집할 수 있는 칸이 뒤집힌다
                }
            }

            /// <summary>벡터인가 — 벡터면 크기 칸을, 아니면 두 번째 인덱스 칸을 쓴다</summary>
            public bool IsVector => _type == AsyncKind.Vector;
            private int? _index1;
            private int? _index2;
            private int? _size;
            /// <summary>시작 위치</summary>
            public int? Index1 { get => _index1; set { _index1 = value; Raise(nameof(Index1)); } }
            /// <summary>두 번째 인덱스 — 벡터가 아닐 때만 쓴다</summary>
            public int? Index2 { get => _index2; set { _index2 = value; Raise(nameof(Index2)); } }
            /// <summary>칸 수 — 벡터일 때만 쓴다</summary>
            public int? Size { get => _size; set { _size = value; Raise(nameof(Size)); } }

            /// <summary>TIME 행은 남겨질 뿐 고칠 수 없다</summary>
            public bool IsFixed { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        }

        /// <summary>행의 검사 상태</summary>
        public enum CheckState { None, Busy, Ok, Bad }

        /// <summary>목록 toolbar(데이터 세트·비동기) 버튼이 같은 목록을 고치게 하는 편집판.
        /// 저장 전까지는 화면의 목록만 고친다 — Commit이 ToConfig로 설정 모델에 옮긴다</summary>
        private sealed class ChannelList
        {
            private readonly DevExpress.Xpf.Grid.GridControl _grid;
            private readonly DevExpress.Xpf.Grid.TableView _view;
            public readonly ObservableCollection<ChannelRow> Rows = new ObservableCollection<ChannelRow>();

            public ChannelList(DevExpress.Xpf.Grid.GridControl grid, DevExpress.Xpf.Grid.TableView view)
            {
                _grid = grid;
                _view = view;
                // Rows is readonly and never replaced, so the grid stays bound to it across Clear
                // and Fill.
                grid.ItemsSource = Rows;

                // 행이 들고 나거나 옮겨지면 번호를 다시 매긴다
                Rows.CollectionChanged += (s, e) =>
                {
                    // This handler is added in the constructor, before the page subscribes its
                    // own, so indexes are already renumbered when the page's handlers run.
                    for (int i = 0; i < Rows.Count; i++)
                        Rows[i].Index = i + 1;
                };
                // 변수를 고치면 전의 검사 결과는 더 맞지 않는다
                view.CellValueChanged += (s, e) =>
                {
                    if (e.Column.FieldName == "Variable" && ValueChanged(e))
                        ((ChannelRow)e.Row).SetCheck(CheckState.None);
                };
                // 고정 행(TIME)은 편집하지 않는다
                view.ShowingEditor += (s, e) =>
                {
                    var row = grid.GetRow(e.RowHandle) as ChannelRow;
                    if (row != null && row.IsFixed)
                        e.Cancel = true;
                };
            }

            /// <summary>Tab(Shift+Tab)으로 같은 칸의 다음(이전) 행으로 옮겨 바로 편집한다</summary>
            public void EnableTabDown()
            {
                _grid.PreviewKeyDown += (s, e) =>
                {
                    if (e.Key != Key.Tab) return;
                    var modifiers = Keyboard.Modifiers;
                    if ((modifiers & ~ModifierKeys.Shift) != 0) return;   // Shift 말고 다른 키가 눌려 있으면 건드리지 않는다
                    var column = _grid.CurrentColumn;
                    int index = _grid.GetListIndexByRowHandle(_view.FocusedRowHandle);
                    if (column == null || index < 0) return;

                    // Tab is swallowed even when no move follows. On the first or last row, or
                    // next to TIME, the editor closes but focus stays in the grid.
                    e.Handled = true;
                    PostEditor();
                    int next = index + ((modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
                    if (next < 0 || next >= Rows.Count || Rows[next].IsFixed) return;
                    Select(next);
                    _grid.CurrentColumn = column;
                    // Input priority opens the editor after the selection and column change have
                    // been processed.
                    _grid.Dispatcher.BeginInvoke(new Action(() => _view.ShowEditor()), System.Windows.Threading.DispatcherPriority.Input);
                };
            }

            /// <summary>고치는 중인 칸을 닫아 행에 반영한다</summary>
            public void PostEditor()
            {
                _view.CloseEditor();
            }

            public int SelectedIndex
            {
                get
                {
                    var row = _grid.SelectedItem as ChannelRow;
                    return row == null ? -1 : Rows.IndexOf(row);
                }
            }

            public void Select(int index)
            {
                if (index < 0 || index >= Rows.Count) return;
                _grid.SelectedItem = Rows[index];
                _view.FocusedRowHandle = _grid.GetRowHandleByListIndex(index);
            }

            /// <summary>고른 행 바로 뒤에(없으면 맨 끝에) 빈 행을 넣는다</summary>
            public void AddAfterSelection()
            {
                int at = SelectedIndex < 0 ? Rows.Count : SelectedIndex + 1;
                // With TIME selected at index 0, the new row goes in at index 1, below it.
                Rows.Insert(at, new ChannelRow { Variable = "", Unit = "" });
                Select(at);
            }

            public void RemoveSelected()
            {
                PostEditor();
                int index = SelectedIndex;
                if (index < 0 || Rows[index].IsFixed) return;
                Rows.RemoveAt(index);
                // When the last row goes, Count - 1 is -1, and Select ignores it.
                Select(Math.Min(index, Rows.Count - 1));
            }

            public void Move(int delta)
            {
                PostEditor();
                int from = SelectedIndex;
                int to = from + delta;
                // Refusing to move into or out of a fixed row keeps TIME at the top.
                if (from < 0 || to < 0 || to >= Rows.Count || Rows[from].IsFixed || Rows[to].IsFixed) return;
                Rows.Move(from, to);
                Select(to);
            }

            /// <summary>고정 행과 완전히 빈 행을 뺀 나머지를 설정 모델로 옮긴다</summary>
            public System.Collections.Generic.List<ChannelConfig> ToConfig()
            {
                var list = new System.Collections.Generic.List<ChannelConfig>();
                foreach (var row in Rows)
                {
                    if (row.IsFixed)
                        continue;
                    // A row with any of Variable, Unit or Description filled is kept, so a row
                    // with only a description reaches the model with an empty variable. Only fully
                    // blank rows are dropped.
                    if (!string.IsNullOrWhiteSpace(row.Variable) || !string.IsNullOrWhiteSpace(row.Unit) || !string.IsNullOrWhiteSpace(row.Description))
                        list.Add(ToConfig(row));
                }
                return list;
            }

            public static ChannelConfig ToConfig(ChannelRow row)
            {
                string description = (row.Description ?? "").Trim();
                bool vector = row.Type == AsyncKind.Vector;
                // -1 stands for an empty index and Size 0 for no size, which Fill turns back into
                // empty cells. Vectors never keep Index2, and other kinds never keep Size.
                return new ChannelConfig((row.Variable ?? "").Trim(), (row.Unit ?? "").Trim())
                {
                    Description = description.Length == 0 ? null : description,
                    Type = row.Type,
                    Index1 = row.Index1 ?? -1,
                    Index2 = vector ? -1 : (row.Index2 ?? -1),
                    Size = vector ? (row.Size ?? 0) : 0,
                };
            }

            /// <summary>설정 모델의 칸들을 행으로 채운다 — 음수 인덱스와 벡터가 아닌 크기는 빈칸으로 둔다</summary>
            public void Fill(System.Collections.Generic.IEnumerable<ChannelConfig> channels)
            {
                foreach (var c in channels)
                {
                    // Only a positive Size on a vector is shown, so a saved 0 comes back as an
                    // empty cell.
                    Rows.Add(new ChannelRow
                    {
                        Variable = c.Variable,
                        Unit = c.Unit,
                        Description = c.Description,
                        Type = c.Type,
                        Index1 = c.Index1 < 0 ? (int?)null : c.Index1,
                        Index2 = c.Index2 < 0 ? (int?)null : c.Index2,
                        Size = c.Type == AsyncKind.Vector && c.Size > 0 ? c.Size : (int?)null,
                    });
                }
            }
        }

        private enum ConnState
        {
            Unchecked,   // 검사하지 않았거나 설정이 고쳐짐
            Checking,
            Ok,
            Warn,        // 연결은 되나 주의할 조건이 있음 — 저장은 된다
            Failed,
        }

        /// <summary>콤보 상자의 선택지 하나 — 값과 표시글을 가진다</summary>
        public sealed class Choice
        {
            public Choice(object value, string text) { Value = value; Text = text; }
            public object Value { get; }
            public string Text { get; }
            /// <summary>
            /// Combos show this text. Choice has no equality of its own, so selections are found
            /// again by Value.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
