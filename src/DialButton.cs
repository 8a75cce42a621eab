/*
 * A WinForms button that records mouse-wheel turns as a string of "U" and "D" characters in
 * StepPattern, one character per wheel notch. Entering the control with the mouse focuses it,
 * bolds its font and marks it as hovered, and wheel input is recorded only while that mark is set.
 * Wheel deltas and PageUp/PageDown key releases all pass through InputNotch, which appends to
 * StepPattern. The StepPattern setter caps the length and raises StepPatternOverflow and
 * StepPatternChanged, and the control subscribes to both to set its fore colour, beep and relabel
 * itself. The hover mark, a first-step mark, the leftover partial delta and a stopwatch are shared
 * across these handlers.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic;

namespace DialButton
{
    /// <summary>
    /// These attributes make the forms designer select StepPattern by default and create a
    /// StepPatternChanged handler when the control is double-clicked.
    /// </summary>
    [System.ComponentModel.DefaultProperty("StepPattern"), System.ComponentModel.DefaultEvent("StepPatternChanged")]
    public class DialButton : System.Windows.Forms.Button
    {

    #region イベント定義
        /// <summary>
        /// Backing delegates for the four custom events. Each is null while nothing is subscribed,
        /// so every raise copies it to a local and null-checks the copy.
        /// </summary>
        private StepPatternChangedEventHandler StepPatternChangedEvent;
        private StepPatternOverflowEventHandler StepPatternOverflowEvent;
        private MouseInEventHandler MouseInEvent;
        private MouseOutEventHandler MouseOutEvent;

        [System.ComponentModel.Category("ステップパターン"), System.ComponentModel.Description("ステップパターンが変更された時に発生します。")]
        public event StepPatternChangedEventHandler StepPatternChanged
        {
            // Lock-free subscribe: the current delegate is read, the new handler is combined with
            // it, and CompareExchange stores the result only if the field still holds the value
            // that was read. If another thread changed the field in between, the loop retries with
            // the newer value, so no concurrent subscription is lost.
            add
            {
                StepPatternChangedEventHandler expected;
                var current = StepPatternChangedEvent;

                do
                {
                    expected = current;
                    var combined = (StepPatternChangedEventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref StepPatternChangedEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }

            // The same retry loop as add, but with Delegate.Remove. Removing a handler that was
            // never added leaves the delegate unchanged.
            remove
            {
                StepPatternChangedEventHandler expected;
                var current = StepPatternChangedEvent;

                do
                {
                    expected = current;
                    var combined = (StepPatternChangedEventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref StepPatternChangedEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }
        }

        [System.ComponentModel.Category("ステップパターン"), System.ComponentModel.Description("ステップ数が上限を超えたときに発生します。")]
        public event StepPatternOverflowEventHandler StepPatternOverflow
        {
            add
            {
                StepPatternOverflowEventHandler expected;
                var current = StepPatternOverflowEvent;

                do
                {
                    expected = current;
                    var combined = (StepPatternOverflowEventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref StepPatternOverflowEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }

            remove
            {
                StepPatternOverflowEventHandler expected;
                var current = StepPatternOverflowEvent;

                do
                {
                    expected = current;
                    var combined = (StepPatternOverflowEventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref StepPatternOverflowEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }
        }

        /// <summary>
        /// MouseIn is raised at the start of the MouseEnter handler, before any hover state
        /// changes. MouseOut is raised at the end of the MouseLeave handler, after the state is
        /// reset.
        /// </summary>
        [System.ComponentModel.Category("マウス"), System.ComponentModel.Description("マウスがコントロール内に入ろうとしています。")]
        public event MouseInEventHandler MouseIn
        {
            add
            {
                MouseInEventHandler expected;
                var current = MouseInEvent;

                do
                {
                    expected = current;
                    var combined = (MouseInEventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref MouseInEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }

            remove
            {
                MouseInEventHandler expected;
                var current = MouseInEvent;

                do
                {
                    expected = current;
                    var combined = (MouseInEventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref MouseInEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }
        }

        [System.ComponentModel.Category("マウス"), System.ComponentModel.Description("マウスがコントロール内から出ようとしています。")]
        public event MouseOutEventHandler MouseOut
        {
            add
            {
                MouseOutEventHandler expected;
                var current = MouseOutEvent;

                do
                {
                    expected = current;
                    var combined = (MouseOutEventHandler)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref MouseOutEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }

            remove
            {
                MouseOutEventHandler expected;
                var current = MouseOutEvent;

                do
                {
                    expected = current;
                    var combined = (MouseOutEventHandler)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref MouseOutEvent, combined, expected);
                }
                while ((object)current != (object)expected)
                    ;
            }
        }
    #endregion

    #region Overrideプロパティ定義
        /// <summary>
        /// Hidden from the property grid and read-only in the designer because TextChange
        /// overwrites the caption on every state change.
        /// </summary>
        [System.ComponentModel.Browsable(false), System.ComponentModel.ReadOnly(true), System.ComponentModel.DefaultValue("")]
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }
    #endregion

    #region プロパティ定義
        /// <summary>
        /// Set to "" in the constructor. The getter upper-cases it, so the "U"/"D" comparisons
        /// elsewhere match even if lower-case letters were assigned.
        /// </summary>
        private string _StepPattern;
        [System.ComponentModel.Category("ステップパターン"), System.ComponentModel.Description("ダイアルのステップパターンです。"), System.ComponentModel.DefaultValue("")]
        public string StepPattern
        {
            get
            {
                return _StepPattern.ToUpper();
            }
            set
            {
                string stepPatternTemp = _StepPattern;

                // Overlong input is cut to StepMaxLength, and Overflow is raised before Changed.
                // Example: with a maximum of 3 and "UUU" stored, appending "U" gives "UUUU", which
                // is cut back to "UUU". Overflow fires, but Changed does not, because the stored
                // value is unchanged.
                if (value.Length > StepMaxLength)
                {
                    _StepPattern = Strings.Left(value, StepMaxLength);
                    StepPatternOverflowEventHandler handler = StepPatternOverflowEvent;
                    if (handler != null)
                    {
                        handler(this, new EventArgs());
                    }
                }
                else
                {
                    _StepPattern = value;
                }

                // Compares the raw stored strings, so assigning the same value raises nothing.
                // Clearing an already empty pattern, or appending an empty string, stays silent.
                if (_StepPattern != stepPatternTemp)
                {
                    StepPatternChangedEventHandler handler = StepPatternChangedEvent;
                    if (handler != null)
                    {
                        handler(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// When true, a continuous spin in one direction records only one step (see the MouseWheel
        /// handler). When false, every notch is recorded.
        /// </summary>
        private bool _SlipWheel;
        [System.ComponentModel.Category("動作"), System.ComponentModel.Description("無段ホイール モードを使用するかどうかを設定する。"), System.ComponentModel.DefaultValue(false)]
        public bool SlipWheel
        {
            get
            {
                return _SlipWheel;
            }
            set
            {
                _SlipWheel = value;
            }
        }

        /// <summary>
        /// Milliseconds of wheel silence that must pass before the next same-direction wheel event
        /// in SlipWheel mode counts as a new step.
        /// </summary>
        private int _RollSeparateTime;
        [System.ComponentModel.Category("動作"), System.ComponentModel.Description("回転を分離する閾時間をミリ秒で設定する。"), System.ComponentModel.DefaultValue(250)]
        public int RollSeparateTime
        {
            get
            {
                return _RollSeparateTime;
            }
            set
            {
                _RollSeparateTime = value;
            }
        }

        /// <summary>
        /// Upper bound for StepPattern.Length. Reaching it exactly selects AttentionColor and the
        /// full label, and exceeding it truncates.
        /// </summary>
        private int _StepMaxLength;
        [System.ComponentModel.Category("動作"), System.ComponentModel.Description("ステップパターンに入力できる最大ステップ数を設定します。"), System.ComponentModel.DefaultValue(32767)]
        public int StepMaxLength
        {
            get
            {
                return _StepMaxLength;
            }
            set
            {
                _StepMaxLength = value;
            }
        }

        /// <summary>
        /// Read only by the overflow handler to decide whether to play the system beep.
        /// </summary>
        private bool _Alarm;
        [System.ComponentModel.Category("動作"), System.ComponentModel.Description("最大ステップ数を超えて入力しようとした時に警告音を鳴らすかどうかを設定します。"), System.ComponentModel.DefaultValue(true)]
        public bool Alarm
        {
            get
            {
                return _Alarm;
            }
            set
            {
                _Alarm = value;
            }
        }

        /// <summary>
        /// Restored on mouse leave and whenever the pattern becomes empty.
        /// </summary>
        private System.Drawing.Color _StaticColor;
        [System.ComponentModel.Category("色"), System.ComponentModel.Description("入力対象ではない時の前景色。")]
        public System.Drawing.Color StaticColor
        {
            get
            {
                return _StaticColor;
            }
            set
            {
                _StaticColor = value;
            }
        }

        private System.Drawing.Color _StepColor1;
        [System.ComponentModel.Category("色"), System.ComponentModel.Description("ホイールを回した時に、前景色を点滅させるための1つ目の色。")]
        public System.Drawing.Color StepColor1
        {
            get
            {
                return _StepColor1;
            }
            set
            {
                _StepColor1 = value;
            }
        }

        private System.Drawing.Color _StepColor2;
        [System.ComponentModel.Category("色"), System.ComponentModel.Description("ホイールを回した時に、前景色を点滅させるための2つ目の色。")]
        public System.Drawing.Color StepColor2
        {
            get
            {
                return _StepColor2;
            }
            set
            {
                _StepColor2 = value;
            }
        }

        private System.Drawing.Color _AttentionColor;
        [System.ComponentModel.Category("色"), System.ComponentModel.Description("最大ステップ数に達した時の前景色。")]
        public System.Drawing.Color AttentionColor
        {
            get
            {
                return _AttentionColor;
            }
            set
            {
                _AttentionColor = value;
            }
        }

        private System.Drawing.Color _CautionColor;
        [System.ComponentModel.Category("色"), System.ComponentModel.Description("最大ステップ数超えて入力しようとした時の前景色。")]
        public System.Drawing.Color CautionColor
        {
            get
            {
                return _CautionColor;
            }
            set
            {
                _CautionColor = value;
            }
        }
        #endregion

        #region 固有定数
        /// <summary>
        /// The two step characters appended by InputNotch and checked by the slip-wheel direction
        /// test.
        /// </summary>
        private const string RollUp = "U";
        private const string RollDown = "D";
        #endregion

        #region 固有ビット値
        /// <summary>
        /// Bit masks into Flags: one for whether the pointer is over the control, and one for
        /// whether the next slip-wheel event is the first since entering.
        /// </summary>
        private readonly int BitMaskHovering;
        private readonly int BitMaskFirstStep;

        private System.Collections.Specialized.BitVector32 Flags;
        #endregion

        #region 固有変数宣言
        /// <summary>
        /// The wheel delta not yet worth a whole notch. Its sign records the direction it was
        /// accumulated in.
        /// </summary>
        private int RemnantDelta;
        private System.Diagnostics.Stopwatch RollSeparateStopwatch;
        private System.Drawing.Font NormalFont;
        private System.Drawing.Font HoverFont;
        #endregion

    #region コンストラクタ
        /// <summary>
        /// Handlers are attached to the control's own events, including its custom ones, so the
        /// colour and caption logic runs on every pattern change. Defaults mirror the DefaultValue
        /// attributes.
        /// </summary>
        public DialButton() : base()
        {
            // 継承コード：呼び出し等
            MouseEnter += DialButton_MouseEnter;
            MouseLeave += DialButton_MouseLeave;

            Leave += DialButton_Leave;
            Click += DialButton_Click;
            MouseWheel += DialButton_MouseWheel;

            KeyDown += DialButton_KeyDown;
            KeyUp += DialButton_KeyUp;
            StepPatternChanged += DialButton_StepPatternChanged;
            StepPatternOverflow += DialButton_StepPatternOverflow;

            // 継承プロパティの初期化
            _StepPattern = "";

            // プロパティの初期化
            SlipWheel = false;
            RollSeparateTime = 250;
            StepMaxLength = 32767;
            Alarm = true;
            StaticColor = System.Drawing.SystemColors.ControlText;
            StepColor1 = System.Drawing.Color.Lime;
            StepColor2 = System.Drawing.Color.LimeGreen;
            AttentionColor = System.Drawing.Color.Gold;
            CautionColor = System.Drawing.Color.Red;

            // 変数の初期化
            Flags = new System.Collections.Specialized.BitVector32(0);
            RemnantDelta = 0;
            RollSeparateStopwatch = new System.Diagnostics.Stopwatch();

            // ビットマスクの作成
            BitMaskHovering = System.Collections.Specialized.BitVector32.CreateMask();
            // CreateMask() yields 1 and CreateMask(1) yields 2, so the two flags occupy separate
            // bits of the zeroed BitVector32.
            BitMaskFirstStep = System.Collections.Specialized.BitVector32.CreateMask(BitMaskHovering);

            // 表示
            TextChange();
        }
        #endregion

        #region イベント定義
        public delegate void StepPatternChangedEventHandler(object sender, System.EventArgs e);

        public delegate void StepPatternOverflowEventHandler(object sender, System.EventArgs e);

        public delegate void MouseInEventHandler(object sender, System.EventArgs e);

        public delegate void MouseOutEventHandler(object sender, System.EventArgs e);
        #endregion

        #region イベント実装
        private void DialButton_MouseEnter(object sender, System.EventArgs e)
        {
            MouseInEventHandler handler = MouseInEvent;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }

            // The first-step flag and the cleared remainder mean the first wheel event after
            // entering starts fresh. TextChange then shows the hovering caption unless the pattern
            // is empty or full.
            Flags[BitMaskHovering] = true;
            Flags[BitMaskFirstStep] = true;
            RemnantDelta = 0;
            TextChange();
            // Taking focus lets the wheel and key events reach this control while the pointer is
            // over it.
            Select();

            // A bold copy is shown while hovered. MouseLeave puts the font from before back and
            // disposes the copy.
            NormalFont = Font;
            // The bold copy is created on every entry and becomes the current Font.
            HoverFont = new System.Drawing.Font(Font, Font.Style | System.Drawing.FontStyle.Bold);
            Font = HoverFont;
        }

        private void DialButton_MouseLeave(object sender, System.EventArgs e)
        {
            // フラグの下降
            Flags[BitMaskHovering] = false;

            // 表示の設定
            TextChange();
            RollSeparateStopwatch.Stop();
            ForeColor = StaticColor;
            // The font is restored and the copy disposed only if the bold copy is still the
            // current font. If Font was replaced while hovering, that replacement is kept.
            if (Font == HoverFont)
            {
                Font = NormalFont;
                HoverFont.Dispose();
            }
            MouseOutEventHandler handler = MouseOutEvent;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// While the pointer is still over the control, losing focus is undone by selecting it
        /// again.
        /// </summary>
        private void DialButton_Leave(object sender, System.EventArgs e)
        {
            if (Flags[BitMaskHovering])
            {
                Select();
            }
        }

        /// <summary>
        /// A click empties the pattern, which raises StepPatternChanged if it was non-empty and so
        /// resets the colour and caption. Any partial delta is discarded too.
        /// </summary>
        private void DialButton_Click(object sender, System.EventArgs e)
        {
            StepPattern = "";
            RemnantDelta = 0;
        }

        /// <summary>
        /// Wheel input outside the hovered state is ignored.
        /// </summary>
        private void DialButton_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (Flags[BitMaskHovering])
            {
                // スリップホイール動作あり
                if (SlipWheel)
                {
                    // 閾時間を経過している、初回入力、または回転方向が反転した（単方向の連続入力抑制）
                    if (RollSeparateStopwatch.ElapsedMilliseconds > RollSeparateTime || Flags[BitMaskFirstStep] || StepPattern == "" || StepPattern.Last().ToString() == RollUp && e.Delta < 0 || StepPattern.Last().ToString() == RollDown && e.Delta > 0)
                    {
                        // Exactly one notch's delta in the wheel's direction is passed, so each
                        // accepted slip event appends one character whatever the device reported.
                        InputNotch(System.Windows.Forms.SystemInformation.MouseWheelScrollDelta * Math.Sign(e.Delta));
                        Flags[BitMaskFirstStep] = false;
                    }
                    // Restarted on every wheel event, accepted or not. Example with 250 ms:
                    // same-direction events at 0, 100 and 200 ms record only the first, and a
                    // following event after a 300 ms pause records again.
                    RollSeparateStopwatch.Restart();
                }
                // スリップホイール動作なし
                else
                {
                    // The raw delta is passed, so fractional deltas from fine-grained wheels add
                    // up in RemnantDelta until they reach a whole notch.
                    InputNotch(e.Delta);
                }
            }
        }

        private void DialButton_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            DialButton button = (DialButton)sender;
            // Any key press moves the pointer into the control at 60% of its width and height,
            // converted to screen coordinates. For a 100×40 button that is client point (60, 24).
            System.Windows.Forms.Cursor.Position = button.PointToScreen(new System.Drawing.Point((int)Math.Round(button.Width * 0.6), (int)Math.Round(button.Height * 0.6)));
        }

        /// <summary>
        /// Only PageUp and PageDown act, on release, each adding one notch up or down. Every other
        /// key leaves Delta at 0 and does nothing. This path does not check the hover flag.
        /// </summary>
        private void DialButton_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            int Delta = 0;
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.PageUp: // U flick
                        Delta = System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
                    break;
                case System.Windows.Forms.Keys.PageDown: // D flick
                        Delta = -System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
                    break;
            }
            if (Delta != 0)
            {
                InputNotch(Delta);
            }
        }

        /// <summary>
        /// Accumulates the delta, appends one character per whole notch, and keeps the remainder.
        /// Example with a scroll delta of 120: +60 gives 0 notches and remainder 60; another +60
        /// gives 120, one "U", and remainder 0.
        /// </summary>
        private void InputNotch(int Delta)
        {
            // 回転方向が切り替わったら、残り変化量はリセット
            if (Math.Sign(RemnantDelta) != Math.Sign(Delta))
            {
                // A change of direction drops the opposite-signed remainder. Example: remainder
                // +60 and delta −120 gives −120/120 = −1, so one "D" is appended instead of a net
                // −60 with no step. Integer division and % keep the remainder's sign equal to the
                // accumulated sign.
                RemnantDelta = 0;
            }

            // 残り変化量に、今回の変化量を加える
            var NotchCount = (RemnantDelta += Delta) / System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
            
            // 文字を入力
            StepPattern += Strings.StrDup(Math.Abs(NotchCount), (Math.Sign(NotchCount) < 0 ? RollDown : RollUp));

            // 残り変化量を取得
            RemnantDelta %= System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
        }

        /// <summary>
        /// The checks run in priority order: empty, then full, then hovering. A change while not
        /// hovering that leaves the pattern non-empty and below the limit keeps the current colour.
        /// </summary>
        private void DialButton_StepPatternChanged(object sender, System.EventArgs e)
        {
            // 入力前
            if (StepPattern == "")
            {
                ForeColor = StaticColor;
            }
            // 満杯
            else if (StepPattern.Length == StepMaxLength)
            {
                ForeColor = AttentionColor;
            }
            // 入力中
            else if (Flags[BitMaskHovering])
            {
                // Toggling on every change alternates the two step colours, so consecutive steps
                // flash visibly.
                StepZebra = !StepZebra;
                // IIf returns object, so the chosen colour is cast back to Color.
                ForeColor = (System.Drawing.Color)Interaction.IIf(StepZebra, StepColor1, StepColor2);
            }
            TextChange();
        }
        /// <summary>
        /// Which of the two step colours was used last. Flipped only by the changed handler.
        /// </summary>
        bool StepZebra;

        /// <summary>
        /// Runs before the Changed event for the same assignment. When truncation leaves the
        /// pattern unchanged, CautionColor stays visible, and otherwise the Changed handler
        /// repaints.
        /// </summary>
        private void DialButton_StepPatternOverflow(object sender, System.EventArgs e)
        {
            ((DialButton)sender).ForeColor = CautionColor;
            if (Alarm)
            {
                System.Media.SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Picks the caption from the same ordered checks as the colour logic: empty, full,
        /// hovering, otherwise entered.
        /// </summary>
        private void TextChange()
        {
            // 未入力
            if (StepPattern == "")
            {
                // "未入力" means not entered. The other captions mean full, cancel (shown while
                // hovering, where a click clears the pattern) and entered.
                Text = "未入力";
            }

            // 満杯
            else if (StepPattern.Length == StepMaxLength)
            {
                Text = "満杯";
            }

            // 入力中
            else if (Flags[BitMaskHovering])
            {
                Text = "取り消す";
            }

            // 入力済み
            else
            {
                Text = "入力済み";
            }
        }
        #endregion
    }
}
