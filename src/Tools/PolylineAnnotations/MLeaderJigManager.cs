/*
 * Creates a multileader in the current space and lets the user drag its arrow end.
 * CreateAndJigMLeader adds the leader to the caller's transaction before the drag and runs
 * DirectionalLeaderJig through Editor.Drag. If the drag does not end with OK, it erases the leader
 * and returns null; committing is left to the caller. On each sample, the jig builds the leader
 * line and text the first time the cursor leaves the start point. After that it only moves the
 * last vertex and turns the dogleg toward the cursor's side.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace Tools.PolylineAnnotations
{
    public static class MLeaderJigManager
    {
        public static MLeader CreateAndJigMLeader(string text, Point3d startPoint, Database db, Transaction trans, Editor ed)
        {
            BlockTableRecord btr = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            MLeader ld = new MLeader();
            ld.SetDatabaseDefaults();
            ld.ContentType = ContentType.MTextContent;

            MText mt = new MText();
            mt.SetDatabaseDefaults();
            mt.Width = 200.0;
            mt.TextHeight = 2.5; 
            mt.BackgroundFill = true;
            mt.SetContentsRtf("MLeader");

            DirectionalLeaderJig jig = new DirectionalLeaderJig(text, startPoint, ld);
            // The leader is in the database before the drag, so a cancelled drag has to erase it
            // rather than just drop it.
            btr.AppendEntity(ld);
            trans.AddNewlyCreatedDBObject(ld, true);

            if (ed.Drag(jig).Status != PromptStatus.OK)
            {
                ld.Erase();
                return null;
            }
            return ld;
        }

        private class DirectionalLeaderJig : EntityJig
        {
            private Point3d _start;
            private Point3d _end;
            private string _contents;
            /// <summary>
            /// These hold the leader cluster and line ids returned by AddLeader and AddLeaderLine,
            /// which later calls need to move the last vertex and set the dogleg.
            /// </summary>
            private int _index;
            private int _lineIndex;
            private bool _started = false;

            public DirectionalLeaderJig(string txt, Point3d start, MLeader ld) : base(ld) 
            { 
                _contents = txt; 
                _start = start; 
                _end = start; 
                _started = false; 
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions opts = new JigPromptPointOptions("\nEspecifique o ponto final da seta: ") { UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NoNegativeResponseAccepted };
                PromptPointResult res = prompts.AcquirePoint(opts);
                if (_end == res.Value) return SamplerStatus.NoChange;
                if (res.Status == PromptStatus.OK) { _end = res.Value; return SamplerStatus.OK; }
                return SamplerStatus.Cancel;
            }

            protected override bool Update()
            {
                MLeader ld = (MLeader)Entity;
                if (!_started)
                {
                    // Building waits until the end point is farther than the global point
                    // tolerance, so a zero-length leader line is never created. The text is
                    // attached in the same step, so it appears together with the first line.
                    if (_start.DistanceTo(_end) > Tolerance.Global.EqualPoint)
                    {
                        ld.ContentType = ContentType.MTextContent;
                        ld.MText = new MText { Contents = _contents };
                        _index = ld.AddLeader(); 
                        _lineIndex = ld.AddLeaderLine(_index);
                        ld.AddFirstVertex(_lineIndex, _start);
                        ld.AddLastVertex(_lineIndex, _end);
                        _started = true;
                    }
                }
                else 
                { 
                    ld.Visible = true; 
                    ld.SetLastVertex(_lineIndex, _end); 
                }

                if (_started) 
                {
                    // The dogleg points toward the end point's side. Start (0,0) and end (-5,3)
                    // give (-1,0,0), and an end with the same X as the start gives +1.
                    ld.SetDogleg(_index, new Vector3d(_end.X >= _start.X ? 1 : -1, 0, 0));
                }
                return true;
            }
        }
    }
}
