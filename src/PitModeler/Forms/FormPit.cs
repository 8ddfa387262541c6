/*
 * Builds the palette as a three-column table: a label, a number box, and a slope-unit list or an
 * empty placeholder, then the four ramp buttons. Each button hands one Ramp method, as a
 * RampMaker, to the instance MakeRamp. That method reads the controls at click time into
 * RampParameters, converting both slopes with the unit picked beside them. It then passes them to
 * the static MakeRamp, which prompts for the polyline and the start point before calling the
 * chosen method. Edits in the palette therefore apply to the next ramp drawn, with no separate
 * apply step.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace PitModeler.Forms
{
    /// <summary>
    /// The Pit Modeler palette: the ramp parameters, and one button for each kind of ramp. A button
    /// asks for the boundary polyline and its vertex where the ramp starts, then draws the ramp.
    /// </summary>
    public class FormPit : UserControl
    {
        /// <summary>
        /// The signature the four Ramp create methods share, so any of them can be passed to
        /// MakeRamp.
        /// </summary>
        internal delegate void RampMaker(PromptEntityResult polylineBase, Point3d selectedPoint, out List<Point3d> borderFinal, RampParameters rampParameters);

        /// <summary>
        /// Units selects its default by value, so the string it is given must be one of these
        /// entries or the list starts with nothing selected.
        /// </summary>
        private static readonly string[] SlopeUnits = { "°", "%", "1:n" };

        /// <summary>
        /// Defaults are face 70°, ramp height 10, ramp grade 10 %, width 15 and taper 20. Every box
        /// comes from Number, so each takes 0 to 10000 with two decimals.
        /// </summary>
        private readonly NumericUpDown numSlopeFace = Number(70m);
        private readonly ComboBox comboSlopeFaceUnit = Units("°");
        private readonly NumericUpDown numRampHeight = Number(10m);
        private readonly NumericUpDown numRampSlope = Number(10m);
        private readonly ComboBox comboRampSlopeUnit = Units("%");
        private readonly NumericUpDown numRampWidth = Number(15m);
        private readonly NumericUpDown numTapperDistance = Number(20m);

        private readonly Button btnPitRamp = new Button { Text = "Rampa de cava (subida)" };
        private readonly Button btnPitRampUpDown = new Button { Text = "Rampa de cava (descida)" };
        private readonly Button btnDumpRamp = new Button { Text = "Rampa de pilha (subida)" };
        private readonly Button btnDumpRampUpDown = new Button { Text = "Rampa de pilha (descida)" };

        public FormPit()
        {
            // Controls added without a cell fill the three columns left to right and then wrap, so
            // each AddRow call fills exactly one row.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoScroll = true, Padding = new Padding(10) };

            AddRow(layout, "Inclinação da face:", numSlopeFace, comboSlopeFaceUnit);
            AddRow(layout, "Altura da rampa (m):", numRampHeight, null);
            AddRow(layout, "Inclinação da rampa:", numRampSlope, comboRampSlopeUnit);
            AddRow(layout, "Largura da rampa (m):", numRampWidth, null);
            AddRow(layout, "Distância de transição (m):", numTapperDistance, null);

            // Spanning all three columns puts each button on a row of its own below the parameter
            // rows.
            foreach (Button button in new[] { btnPitRamp, btnPitRampUpDown, btnDumpRamp, btnDumpRampUpDown })
            {
                button.Dock = DockStyle.Fill;
                button.Height = 32;
                layout.Controls.Add(button);
                layout.SetColumnSpan(button, 3);
            }

            // Only the method is captured here; the parameter values are read when the button is
            // clicked.
            btnPitRamp.Click += (s, e) => MakeRamp(Ramp.CreatePitRamp);
            btnPitRampUpDown.Click += (s, e) => MakeRamp(Ramp.CreatePitRampUpDown);
            btnDumpRamp.Click += (s, e) => MakeRamp(Ramp.CreateDumpRamp);
            btnDumpRampUpDown.Click += (s, e) => MakeRamp(Ramp.CreateDumpRampUpDown);

            Controls.Add(layout);
        }

        private static NumericUpDown Number(decimal value) =>
            new NumericUpDown { DecimalPlaces = 2, Maximum = 10000m, Value = value, Dock = DockStyle.Fill };

        private static ComboBox Units(string unit)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
            combo.Items.AddRange(SlopeUnits);
            combo.SelectedItem = unit;
            return combo;
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control input, Control unit)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(input);
            // The empty label still takes the third cell, so the next row starts back in the first
            // column.
            layout.Controls.Add(unit ?? new Label());
        }

        private void MakeRamp(RampMaker make)
        {
            // Both slopes pass through ConvertAngleToPercent with the unit shown in their list.
            // Lengths are only cast from decimal to double.
            MakeRamp(make, new RampParameters
            {
                SlopeFace = Utils.ConvertAngleToPercent(numSlopeFace.Value, (string)comboSlopeFaceUnit.SelectedItem),
                RampHeight = (double)numRampHeight.Value,
                RampSlope = Utils.ConvertAngleToPercent(numRampSlope.Value, (string)comboRampSlopeUnit.SelectedItem),
                RampWidth = (double)numRampWidth.Value,
                TapperDistance = (double)numTapperDistance.Value
            });
        }

        /// <summary>
        /// The picked point takes the polyline's elevation, so the vertex is found whatever Z the
        /// pick gave. Cancelling either prompt makes no ramp.
        /// </summary>
        internal static void MakeRamp(RampMaker make, RampParameters parameters)
        {
            // A cancelled polyline prompt comes back as null, and the call also reports the
            // polyline's elevation for the point below.
            PromptEntityResult polyline = Utils.SelectPolyline(out double elevation);
            if (polyline == null) return;

            Point3d point;
            // The point prompt signals cancelling by throwing instead, so it is caught here and no
            // ramp is made.
            try { point = Utils.SelectPoint(); }
            catch (System.OperationCanceledException) { return; }
            // Only X and Y of the pick are kept. For example, a pick at (100, 50, 0) on a polyline
            // at elevation 320 becomes (100, 50, 320).
            make(polyline, new Point3d(point.X, point.Y, elevation), out List<Point3d> borderFinal, parameters);
        }
    }
}
