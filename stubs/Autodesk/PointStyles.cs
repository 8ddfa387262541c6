// Stand-in for Civil 3D's point styles, point label styles and description key sets
// (Autodesk.Civil.DatabaseServices.Styles and PointDescriptionKey*): named objects kept in the
// drawing, found by name; a new point label style holds the number, elevation and description
// text components that Civil's default point label has. Not the real API: only what the add-in
// calls.
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class StylesRoot
    {
        internal StylesRoot(Database database)
        {
            PointStyles = new PointStyleCollection(database);
            LabelStyles = new LabelStylesRoot(database);
        }

        public PointStyleCollection PointStyles { get; }
        public LabelStylesRoot LabelStyles { get; }
    }

    public class LabelStylesRoot
    {
        internal LabelStylesRoot(Database database) { PointLabelStyles = new PointLabelStylesRoot(database); }
        public PointLabelStylesRoot PointLabelStyles { get; }
    }

    public class PointLabelStylesRoot
    {
        internal PointLabelStylesRoot(Database database) { LabelStyles = new LabelStyleCollection(database); }
        public LabelStyleCollection LabelStyles { get; }
    }

    /// <summary>The drawing's styles of one kind, by name; a new one joins the current transaction.</summary>
    public abstract class StyleCollection<T> where T : StyleBase, new()
    {
        private readonly Database _database;

        internal StyleCollection(Database database) { _database = database; }

        private ObjectId Find(string name) => Drawing.Find<T>(_database, s => s.Name == name).FirstOrDefault();

        public bool Contains(string name) => !Find(name).IsNull;

        public ObjectId this[string name] => Contains(name) ? Find(name)
            : throw new System.ArgumentException("No style named " + name);

        public ObjectId Add(string name)
        {
            var style = new T { Name = name };
            ObjectId id = style.AddToDatabase(_database, ObjectId.Null);
            _database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(style, true);
            style.Created();
            return id;
        }
    }

    public class PointStyleCollection : StyleCollection<PointStyle>
    {
        internal PointStyleCollection(Database database) : base(database) { }
    }

    public class LabelStyleCollection : StyleCollection<LabelStyle>
    {
        internal LabelStyleCollection(Database database) : base(database) { }
    }

    public abstract class StyleBase : DBObject
    {
        public string Name { get; set; }
        internal virtual void Created() { }
    }

    public enum PointMarkerDisplayType { UseCustomMarker = 2 }
    public enum CustomMarkerType { CustomMarkerDot = 0 }
    public enum CustomMarkerSuperimposeType { Square = 2 }
    public enum PointDisplayStyleType { Marker = 0, Label = 1 }
    public enum LabelStyleComponentType { Text = 1 }

    public class DisplayStyle
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public bool Visible { get; set; } = true;
    }

    public class PointStyle : StyleBase
    {
        private readonly DisplayStyle[] _plan = { new DisplayStyle(), new DisplayStyle() };
        private readonly DisplayStyle[] _model = { new DisplayStyle(), new DisplayStyle() };

        public double MarkerSize { get; set; }
        public PointMarkerDisplayType MarkerType { get; set; }
        public CustomMarkerType CustomMarkerStyle { get; set; }
        public CustomMarkerSuperimposeType CustomMarkerSuperimposeStyle { get; set; }

        public DisplayStyle GetDisplayStylePlan(PointDisplayStyleType type) => _plan[(int)type];
        public DisplayStyle GetDisplayStyleModel(PointDisplayStyleType type) => _model[(int)type];
    }

    public class Property<T>
    {
        public T Value { get; set; }
    }

    public class LabelStyle : StyleBase
    {
        private ObjectIdCollection _components = new ObjectIdCollection(new ObjectId[0]);

        public LabelProperties Properties { get; } = new LabelProperties();

        /// <summary>
        /// The type argument is ignored in this stub, which returns every component of the style;
        /// Civil 3D returns only the components of the given type.
        /// </summary>
        public ObjectIdCollection GetComponents(LabelStyleComponentType type) => _components;

        /// <summary>The text components of Civil's default point label.</summary>
        internal override void Created()
        {
            _components = new ObjectIdCollection(new[]
            {
                ("Point Number", "<[Point Number(Sn)]>"),
                ("Point Elevation", "<[Point Elevation(Uft|P3|RN|AP|GC|UN|SN|OF)]>"),
                ("Point Description", "<[Full Description(CP)]>")
            }.Select(c =>
            {
                var component = new LabelStyleTextComponent { Name = c.Item1 };
                component.Text.Contents.Value = c.Item2;
                component.General.Visible.Value = true;
                return component.AddToDatabase(Database, ObjectId);
            }));
        }
    }

    public class LabelProperties
    {
        public LabelPropertiesLabel Label { get; } = new LabelPropertiesLabel();
    }

    public class LabelPropertiesLabel
    {
        public Property<string> Layer { get; } = new Property<string> { Value = "0" };
    }

    public class LabelStyleTextComponent : DBObject
    {
        public string Name { get; set; }
        public TextComponentText Text { get; } = new TextComponentText();
        public TextComponentGeneral General { get; } = new TextComponentGeneral();
    }

    public class TextComponentText
    {
        public Property<Color> Color { get; } = new Property<Color> { Value = AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256) };
        public Property<string> Contents { get; } = new Property<string>();
    }

    public class TextComponentGeneral
    {
        public Property<bool> Visible { get; } = new Property<bool>();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>The drawing's description key sets, by name.</summary>
    public class PointDescriptionKeySetCollection
    {
        private readonly Database _database;

        private PointDescriptionKeySetCollection(Database database) { _database = database; }

        public static PointDescriptionKeySetCollection GetPointDescriptionKeySets(Database database) => new PointDescriptionKeySetCollection(database);

        public bool Contains(string name) => Drawing.Find<PointDescriptionKeySet>(_database, s => s.Name == name).Count > 0;

        public ObjectId this[string name] => Contains(name) ? Drawing.Find<PointDescriptionKeySet>(_database, s => s.Name == name).First()
            : throw new System.ArgumentException("No description key set named " + name);

        public ObjectId Add(string name)
        {
            var set = new PointDescriptionKeySet { Name = name };
            ObjectId id = set.AddToDatabase(_database, ObjectId.Null);
            _database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(set, true);
            return id;
        }
    }

    /// <summary>A set of description keys, each found by its code ("PV*"); the indexer throws for a missing code.</summary>
    public class PointDescriptionKeySet : DBObject
    {
        public string Name { get; set; }

        public ObjectId this[string code] => Drawing.Find<PointDescriptionKey>(Database, k => k.OwnerId == ObjectId && k.Code == code).FirstOrDefault() is ObjectId id && !id.IsNull
            ? id : throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "No description key " + code);

        public ObjectId Add(string code)
        {
            var key = new PointDescriptionKey { Code = code };
            ObjectId id = key.AddToDatabase(Database, ObjectId);
            Database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(key, true);
            return id;
        }
    }

    public class PointDescriptionKey : DBObject
    {
        public string Code { get; set; }
        public ObjectId StyleId { get; set; }
        public bool ApplyStyleId { get; set; }
        public ObjectId LayerId { get; set; }
        public ObjectId LabelStyleId { get; set; }
        public bool ApplyLabelStyleId { get; set; }
    }
}
