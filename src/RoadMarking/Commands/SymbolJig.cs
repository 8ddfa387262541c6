/*
 * Previews a symbol while the user drags its rotation around a fixed insertion point. The editor
 * calls Sampler to read an angle; when the angle changes, UpdateEntities rebuilds the preview
 * polylines, and WorldDraw draws whatever _entities holds. UpdateEntities chooses a shape by
 * substring tests on the symbol name, builds closed polylines in local coordinates, then rotates
 * them and moves them to the insertion point. The caller reads Rotation after the drag. The
 * polylines are not added to the drawing here; they exist only for display.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using RoadMarking.Core.Models.Symbols;

namespace RoadMarking.Commands
{
    public class SymbolJig : DrawJig
    {
        private Point3d _insertPoint;
        private double _rotation;
        private string _symbolType;
        private string _arrowModel;
        private string _sipSpeedLimit;
        /// <summary>
        /// Owned by the jig: each rebuild disposes the previous entities before creating new ones.
        /// </summary>
        private List<Entity> _entities = new List<Entity>();

        public double Rotation => _rotation;

        public SymbolJig(Point3d insertPoint, string symbolType, string arrowModel, string sipSpeedLimit)
        {
            _insertPoint = insertPoint;
            _symbolType = symbolType;
            _arrowModel = arrowModel;
            _sipSpeedLimit = sipSpeedLimit;
            // Starts at 0. If the first sampled angle is also 0, Sampler returns NoChange, and
            // WorldDraw builds the shape itself because the list is still empty.
            _rotation = 0;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptAngleOptions opts = new JigPromptAngleOptions("\nSelecione a rotação do símbolo: ");
            opts.BasePoint = _insertPoint;
            opts.UseBasePoint = true;
            // The rubber band runs from the insertion point to the cursor, so the angle is the
            // direction from the point to the cursor.
            opts.Cursor = CursorType.RubberBand;

            PromptDoubleResult res = prompts.AcquireAngle(opts);
            
            // Cancel ends the drag. ed.Drag then returns a non-OK status, and the command loop in
            // ShowSymbolPalette stops.
            if (res.Status == PromptStatus.Cancel) return SamplerStatus.Cancel;
            // Exact equality: an unchanged angle skips the rebuild and the redraw.
            if (res.Value == _rotation) return SamplerStatus.NoChange;

            _rotation = res.Value;
            UpdateEntities();
            return SamplerStatus.OK;
        }

        /// <summary>
        /// The order of the branches matters because the tests are substring matches. "Direita" is
        /// first but excludes "Siga em Frente" and "Retorne", so the combined names reach their own
        /// branches. The bare "Esquerda" test comes after "Siga em Frente ou … Esquerda" and
        /// "Retorne à Esquerda", so it only catches the remaining left names. A name that matches
        /// no branch leaves _entities empty, and nothing is drawn.
        /// </summary>
        private void UpdateEntities()
        {
            foreach (var ent in _entities)
            {
                ent.Dispose();
            }
            _entities.Clear();

            // Example: "Retorne à Direita" contains "Direita" but is excluded here by "Retorne",
            // so it falls to the "Retorne à Direita" branch.
            if (_symbolType.Contains("Direita") && !_symbolType.Contains("Siga em Frente") && !_symbolType.Contains("Retorne"))
            {
                RightTurnArrowParameters p = RightTurnArrowParameters.Model1();
                // The model text is matched on "7,50" with a decimal comma. Any other value, or
                // null, keeps Model1.
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = RightTurnArrowParameters.Model2();
                RightTurnArrowGenerator gen = new RightTurnArrowGenerator(p);
                // This generator and the left-turn one return a GeometryResult with Vertices; the
                // straight-or-turn and return generators return a plain point list.
                GeometryResult res = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < res.Vertices.Count; i++)
                {
                    // Bulge 0 and widths 0 make every segment straight, with no width.
                    pline.AddVertexAt(i, res.Vertices[i], 0, 0, 0);
                }
                pline.Closed = true;

                // Matrix products apply right to left: the shape is rotated about the origin
                // first, then moved to the insertion point, of which only X and Y are used.
                // Rotating by angle − π/2 turns local +Y (the tip direction of the "Seta" shape)
                // toward the picked angle. Example: with the cursor due east, the angle is 0, the
                // rotation is −π/2, and +Y maps to +X.
                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Siga em Frente ou Vire à Direita") || _symbolType.Contains("Siga em Frente ou à Direita"))
            {
                StraightRightArrowParameters p = StraightRightArrowParameters.Model1();
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = StraightRightArrowParameters.Model2();
                StraightRightArrowGenerator gen = new StraightRightArrowGenerator(p);
                List<Point2d> pts = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                {
                    pline.AddVertexAt(i, pts[i], 0, 0, 0);
                }
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Siga em Frente ou Vire à Esquerda") || _symbolType.Contains("Siga em Frente ou à Esquerda"))
            {
                StraightLeftArrowParameters p = StraightLeftArrowParameters.Model1();
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = StraightLeftArrowParameters.Model2();
                StraightLeftArrowGenerator gen = new StraightLeftArrowGenerator(p);
                List<Point2d> pts = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                {
                    pline.AddVertexAt(i, pts[i], 0, 0, 0);
                }
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Retorne à Direita"))
            {
                RightReturnArrowParameters p = RightReturnArrowParameters.Model1();
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = RightReturnArrowParameters.Model2();
                RightReturnArrowGenerator gen = new RightReturnArrowGenerator(p);
                List<Point2d> pts = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                {
                    pline.AddVertexAt(i, pts[i], 0, 0, 0);
                }
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Retorne à Esquerda"))
            {
                LeftReturnArrowParameters p = LeftReturnArrowParameters.Model1();
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = LeftReturnArrowParameters.Model2();
                LeftReturnArrowGenerator gen = new LeftReturnArrowGenerator(p);
                List<Point2d> pts = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < pts.Count; i++)
                {
                    pline.AddVertexAt(i, pts[i], 0, 0, 0);
                }
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Esquerda"))
            {
                LeftTurnArrowParameters p = LeftTurnArrowParameters.Model1();
                if (_arrowModel != null && _arrowModel.Contains("7,50")) p = LeftTurnArrowParameters.Model2();
                LeftTurnArrowGenerator gen = new LeftTurnArrowGenerator(p);
                GeometryResult res = gen.Generate();

                Polyline pline = new Polyline();
                for (int i = 0; i < res.Vertices.Count; i++)
                {
                    pline.AddVertexAt(i, res.Vertices[i], 0, 0, 0);
                }
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("Seta"))
            {
                // W_shaft is used as the Y where the shaft ends and the head starts, and W_foot is
                // half the shaft width. Default: the shaft runs from 0 to 3.5 and the head from
                // 3.5 to the tip at 5.0, so the head is 1.5 long. With "7,50", the head runs from
                // 5.25 to 7.5, so it is 2.25 long. The head stays 0.75 wide in both cases.
                double L = 5.0;
                double W_head = 0.75;
                double W_shaft = 3.5;
                double W_foot = 0.15;

                if (_arrowModel != null && _arrowModel.Contains("7,50"))
                {
                    L = 7.5;
                    W_shaft = 5.25;
                }

                Polyline pline = new Polyline();
                // The vertices run counter-clockwise from the bottom-left of the shaft: base,
                // right side of the shaft, right shoulder of the head, tip, left shoulder, and
                // back down the left side.
                pline.AddVertexAt(0, new Point2d(-W_foot, 0), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(W_foot, 0), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(W_foot, W_shaft), 0, 0, 0);
                pline.AddVertexAt(3, new Point2d(W_head / 2.0, W_shaft), 0, 0, 0);
                pline.AddVertexAt(4, new Point2d(0, L), 0, 0, 0);
                pline.AddVertexAt(5, new Point2d(-W_head / 2.0, W_shaft), 0, 0, 0);
                pline.AddVertexAt(6, new Point2d(-W_foot, W_shaft), 0, 0, 0);
                pline.Closed = true;

                Matrix3d mat = Matrix3d.Displacement(new Vector3d(_insertPoint.X, _insertPoint.Y, 0)) *
                               Matrix3d.Rotation(_rotation - Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
                pline.TransformBy(mat);
                _entities.Add(pline);
            }
            else if (_symbolType.Contains("R-2") || _symbolType.Contains("Dê a Preferência"))
            {
                SIPSymbol sip = new SIPSymbol();
                // A speed-limit text containing "> 60" selects the larger parameter set; any other
                // value, including null, selects the smaller one.
                if (_sipSpeedLimit != null && _sipSpeedLimit.Contains("> 60"))
                {
                    sip.SetParameters(6.0, 2.0, 0.3, 1.0);
                }
                else
                {
                    sip.SetParameters(3.6, 1.2, 0.2, 0.55);
                }
                sip.Position = new Point2d(_insertPoint.X, _insertPoint.Y);
                sip.Rotation = _rotation;

                List<List<Point2d>> shapes = sip.GenerateTrapezoids();
                foreach (var shape in shapes)
                {
                    Polyline pline = new Polyline();
                    for (int i = 0; i < shape.Count; i++)
                    {
                        pline.AddVertexAt(i, shape[i], 0, 0, 0);
                    }
                    pline.Closed = true;
                    _entities.Add(pline);
                }
            }
        }

        /// <summary>
        /// If the list is empty, the shape is built here, so the preview shows before Sampler has
        /// seen an angle change. For a name that matches no branch, this rebuild runs on every draw
        /// and still draws nothing.
        /// </summary>
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            if (_entities.Count == 0)
            {
                UpdateEntities();
            }

            foreach (var ent in _entities)
            {
                draw.Geometry.Draw(ent);
            }
            return true;
        }
    }
}
