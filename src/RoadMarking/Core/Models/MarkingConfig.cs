/*
 * A mutable settings bag for one road-marking insertion. It covers stroke geometry, hatch and
 * colour choices, retention-line and SIP dimensions, traffic flags, the station range and offsets,
 * picked points and a target surface. Properties with initializers start at the values shown. The
 * rest start at their type's default: false, 0, the origin, a zero vector or InsertionMode's zero
 * value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RoadMarking.Core.Models
{
    public class MarkingConfig
    {
        public double Width { get; set; } = 0.15;
        /// <summary>
        /// SOLID is AutoCAD's built-in solid-fill hatch pattern name.
        /// </summary>
        public string HatchPattern { get; set; } = "SOLID";
        public string Material { get; set; } = "Tinta Retrorrefletiva";
        public string ColorName { get; set; } = "Amarelo"; // Default yellow
        /// <summary>
        /// Colour fields hold AutoCAD Color Index numbers. ColorName is a separate label that is
        /// not derived from ColorIndex, so the two must be changed together.
        /// </summary>
        public int ColorIndex { get; set; } = 2; // Default yellow
        public int BackgroundColorIndex { get; set; } = 250;
        public double DashLength { get; set; } = 3.0; 
        public double Spacing { get; set; } = 6.0;     
        public double LineSpacing { get; set; } = 0.1; 
        public int NumberOfLines { get; set; } = 1; 
        /// <summary>
        /// It starts as ObjectId.Null, the usual marker for no object chosen.
        /// </summary>
        public ObjectId TargetSurfaceId { get; set; } = ObjectId.Null; 

        // Geometria Original
        public System.Collections.Generic.List<ObjectId> BoundaryIds { get; set; } = new System.Collections.Generic.List<ObjectId>();
        public bool PaintBackground { get; set; } = true;
        public int SecondaryColorIndex { get; set; } = 1; // Red default
        
        // Novas Opções 

        // Mode 5
        public double RetentionDistance { get; set; } = 1.8;
        public double RetentionWidth { get; set; } = 0.4;
        public int RetentionColorIndex { get; set; } = 7; // White

        // Mode 6
        public string SipSpeedLimit { get; set; } = "V <= 60 km/h";
        public string ArrowModel { get; set; } = "Modelo 1 (5,00m)";
        public double SipOffset { get; set; } = 1.0; // Offset entre cantos exteriores da SIP
        
        // Parametros de geometria adicional SIP
        public double TriangleBase { get; set; } = 0.8; // Base vertical do triangulo
        public double TriangleHeight { get; set; } = 0.9; // Altura do triangulo (horizontal)
        public double RampWidth { get; set; } = 1.5; // Largura do trecho horizontal
        public double SeparationLineWidth { get; set; } = 0.2; // Espessura da linha de separacao
        public double TriangleSpacing { get; set; } = 3.0; // Espaçamento entre cada triângulo (dentes)
        public double TriangleOffset { get; set; } = 0.1; // Distância da Rampa para o Primeiro Dente
        
        // Cores individuais para os blocos da SIP
        public int InternalRectColorIndex { get; set; } = 250; // Quadrilátero interno
        public int TriangleColorIndex { get; set; } = 7; // Triângulos (serrilha)
        public int RampColorIndex { get; set; } = 8; // Rampa/separador

        /// <summary>
        /// CustomDirection only has meaning when HasCustomDirection is set, and by default it is a
        /// zero-length vector.
        /// </summary>
        public bool HasCustomDirection { get; set; }
        public Vector2d CustomDirection { get; set; }
        
        public InsertionMode Mode { get; set; }
        public double InsertionAngle { get; set; }
        public Point3d Point1 { get; set; }
        public Point3d Point2 { get; set; }
        
        /// <summary>
        /// These are independent booleans, and nothing here keeps them mutually exclusive.
        /// </summary>
        public bool IsTwoWayTraffic { get; set; }
        public bool IsOneWayTraffic { get; set; }
        
        public double InitialOffset { get; set; }
        public double BoundaryOffset { get; set; }
        public double LateralOffset { get; set; }
        /// <summary>
        /// Both stations start at 0, and nothing in this class fills them from an axis.
        /// </summary>
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public bool DrawInMiddle { get; set; }
        public bool IsBothWaysFull { get; set; }
        public bool InvertFlow { get; set; }
        public bool InvertSides { get; set; }
        public bool ProjectToSurface { get; set; }

        public bool HasRetention { get; set; }
        public bool RetentionOneWay { get; set; }
        public bool RetentionTwoWay { get; set; }
        public bool RetentionBoth { get; set; }
        public bool RetentionInvertFlow { get; set; }
        public bool HasSipSymbol { get; set; }

        public MarkingConfig() { }
    }
}
