/*
 * Checks DialButton's step pattern rules by calling its protected On… handlers directly through a
 * subclass, so no window, real mouse or keyboard is needed. Each test builds a fresh Dial, usually
 * enters it first, then sends wheel, key or click input and checks StepPattern, Text, ForeColor
 * and the counters kept by the subclass.
 */
using System;
using Xunit;

namespace DialButton.Tests
{
    public class DialButtonTests
    {
        // Drives the control through its own On… methods, as Windows Forms does.
        private sealed class Dial : DialButton
        {
            /// <summary>
            /// Counters and the trace string are filled by the handlers hooked up in the
            /// constructor, so tests can check how often each event fired.
            /// </summary>
            public int Changed;
            public int Overflowed;
            public string Mouse = "";

            public Dial()
            {
                Alarm = false;
                StepPatternChanged += (sender, e) => Changed++;
                StepPatternOverflow += (sender, e) => Overflowed++;
                MouseIn += (sender, e) => Mouse += "in ";
                MouseOut += (sender, e) => Mouse += "out ";
            }

            public void MoveIn() { OnMouseEnter(EventArgs.Empty); }
            public void MoveOut() { OnMouseLeave(EventArgs.Empty); }
            public void Turn(int delta) { OnMouseWheel(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, 0, 0, delta)); }
            public void Release(System.Windows.Forms.Keys key) { OnKeyUp(new System.Windows.Forms.KeyEventArgs(key)); }
            public void Press() { OnClick(EventArgs.Empty); }
        }

        /// <summary>
        /// Wheel deltas are built from the system's notch size rather than a fixed number, so the
        /// fractions below stay in step with it.
        /// </summary>
        private static readonly int Notch = System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;

        [Fact]
        public void StandardWheelTurnsWholeNotchesIntoSteps()
        {
            var dial = new Dial();
            dial.MoveIn();
            dial.Turn(Notch);
            dial.Turn(2 * Notch);
            dial.Turn(-Notch);
            Assert.Equal("UUUD", dial.StepPattern);
        }

        [Fact]
        public void StandardWheelCarriesPartialDelta()
        {
            var dial = new Dial();
            dial.MoveIn();
            dial.Turn(Notch / 2);
            Assert.Equal("", dial.StepPattern);
            dial.Turn(Notch * 3 / 4);
            Assert.Equal("U", dial.StepPattern);
            dial.Turn(Notch * 3 / 4);
            Assert.Equal("UU", dial.StepPattern);
        }

        [Fact]
        public void StandardWheelReversalDropsRemainder()
        {
            var dial = new Dial();
            dial.MoveIn();
            dial.Turn(Notch * 3 / 4);
            dial.Turn(-Notch / 2);
            dial.Turn(-Notch / 2);
            Assert.Equal("D", dial.StepPattern);
        }

        [Fact]
        public void WheelAddsNothingUnlessHovering()
        {
            var dial = new Dial();
            dial.Turn(Notch);
            dial.MoveIn();
            dial.MoveOut();
            dial.Turn(Notch);
            Assert.Equal("", dial.StepPattern);
        }

        [Fact]
        public void SlipWheelAddsOneStepPerAcceptedEvent()
        {
            var dial = new Dial { SlipWheel = true, RollSeparateTime = 600000 };
            dial.MoveIn();
            dial.Turn(3 * Notch);
            Assert.Equal("U", dial.StepPattern);
            dial.Turn(Notch);
            Assert.Equal("U", dial.StepPattern);
            dial.Turn(-Notch / 4);
            Assert.Equal("UD", dial.StepPattern);
        }

        [Fact]
        public void SlipWheelAcceptsFirstEventAfterEnter()
        {
            var dial = new Dial { SlipWheel = true, RollSeparateTime = 600000 };
            dial.MoveIn();
            dial.Turn(Notch);
            dial.MoveOut();
            dial.MoveIn();
            dial.Turn(Notch);
            Assert.Equal("UU", dial.StepPattern);
        }

        [Fact]
        public void SlipWheelAcceptsSameDirectionAfterPause()
        {
            var dial = new Dial { SlipWheel = true, RollSeparateTime = 1 };
            dial.MoveIn();
            dial.Turn(Notch);
            System.Threading.Thread.Sleep(50);
            dial.Turn(Notch);
            Assert.Equal("UU", dial.StepPattern);
        }

        [Fact]
        public void PageKeysAddSteps()
        {
            var dial = new Dial();
            dial.Release(System.Windows.Forms.Keys.PageUp);
            dial.Release(System.Windows.Forms.Keys.PageDown);
            dial.Release(System.Windows.Forms.Keys.Down);
            Assert.Equal("UD", dial.StepPattern);
        }

        [Fact]
        public void ClickClearsPattern()
        {
            var dial = new Dial();
            dial.MoveIn();
            dial.Turn(Notch * 3 / 2);
            dial.Press();
            Assert.Equal("", dial.StepPattern);
            Assert.Equal("未入力", dial.Text);
            Assert.Equal(dial.StaticColor, dial.ForeColor);
            var changed = dial.Changed;
            dial.Press();
            Assert.Equal(changed, dial.Changed);
            dial.Turn(Notch / 2);
            Assert.Equal("", dial.StepPattern);
        }

        [Fact]
        public void LongerPatternIsCutAndOverflows()
        {
            var dial = new Dial { StepMaxLength = 4 };
            dial.StepPattern = "UUDDU";
            Assert.Equal("UUDD", dial.StepPattern);
            Assert.Equal(1, dial.Overflowed);
            Assert.Equal("満杯", dial.Text);
        }

        [Fact]
        public void FullPatternOverflowsWithoutChange()
        {
            var dial = new Dial { StepMaxLength = 2 };
            dial.MoveIn();
            dial.Turn(Notch);
            dial.Turn(Notch);
            Assert.Equal("満杯", dial.Text);
            Assert.Equal(dial.AttentionColor, dial.ForeColor);
            var changed = dial.Changed;
            dial.Turn(Notch);
            Assert.Equal("UU", dial.StepPattern);
            Assert.Equal(1, dial.Overflowed);
            Assert.Equal(changed, dial.Changed);
            Assert.Equal(dial.CautionColor, dial.ForeColor);
        }

        [Fact]
        public void CaptionsAndColoursFollowState()
        {
            var dial = new Dial();
            Assert.Equal("未入力", dial.Text);
            dial.MoveIn();
            Assert.Equal("未入力", dial.Text);
            dial.Turn(Notch);
            Assert.Equal("取り消す", dial.Text);
            Assert.Equal(dial.StepColor1, dial.ForeColor);
            dial.Turn(Notch);
            Assert.Equal(dial.StepColor2, dial.ForeColor);
            dial.Turn(Notch);
            Assert.Equal(dial.StepColor1, dial.ForeColor);
            dial.MoveOut();
            Assert.Equal("入力済み", dial.Text);
            Assert.Equal(dial.StaticColor, dial.ForeColor);
        }

        [Fact]
        public void EnterAndLeaveRaiseMouseInAndOut()
        {
            var dial = new Dial();
            dial.MoveIn();
            dial.MoveOut();
            Assert.Equal("in out ", dial.Mouse);
        }

        [Fact]
        public void PatternSetByCodeReadsUpperCase()
        {
            var dial = new Dial();
            dial.StepPattern = "udu";
            Assert.Equal("UDU", dial.StepPattern);
            dial.StepPattern = "udu";
            Assert.Equal(1, dial.Changed);
        }
    }
}
