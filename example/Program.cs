/*
 * Shows two DialButton controls on one form, one capped at eight steps and one in slip-wheel mode,
 * and prints each control's pattern changes, overflows and mouse enter and leave notices to the
 * console.
 */
using System;

namespace DialButton.Example
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            var form = new System.Windows.Forms.Form();
            form.Text = "DialButton";
            form.ClientSize = new System.Drawing.Size(400, 160);

            var plain = new DialButton();
            plain.Name = "plain";
            plain.Location = new System.Drawing.Point(20, 20);
            plain.Size = new System.Drawing.Size(360, 50);
            plain.StepMaxLength = 8;

            var slip = new DialButton();
            slip.Name = "slip";
            slip.Location = new System.Drawing.Point(20, 90);
            slip.Size = new System.Drawing.Size(360, 50);
            slip.SlipWheel = true;

            foreach (var dial in new[] { plain, slip })
            {
                // In C# 5 and later each foreach pass gets its own dial variable, so every handler
                // prints the name of its own control.
                dial.StepPatternChanged += (sender, e) => Console.WriteLine(dial.Name + ": " + dial.StepPattern);
                dial.StepPatternOverflow += (sender, e) => Console.WriteLine(dial.Name + ": overflow");
                dial.MouseIn += (sender, e) => Console.WriteLine(dial.Name + ": in");
                dial.MouseOut += (sender, e) => Console.WriteLine(dial.Name + ": out");
                form.Controls.Add(dial);
            }

            System.Windows.Forms.Application.Run(form);
        }
    }
}
