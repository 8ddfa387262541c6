/*
 * Builds the annotation text for a Polyline, Polyline3d or FeatureLine in two forms.
 * GetStaticPreviewData gives plain layer, length and area text, shown while the leader is being
 * placed. GetFieldString gives MText content in which the layer is always a live AutoCAD field
 * tied to the object's id, and a Polyline's length and area are fields too. FeatureLine and
 * Polyline3d numbers are written in as fixed text. The id embedded in the field text is what the
 * sync command later reads back to find the source object.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Tools.PolylineAnnotations
{
    public static class GeometryDataExtractor
    {
        public static string GetStaticPreviewData(Entity entity)
        {
            // Any other entity type keeps these zeros, so its text shows only the layer and a zero
            // length.
            double length = 0;
            double area = 0;
            bool isClosed = false;

            if (entity is Polyline pline)
            {
                length = pline.Length;
                isClosed = pline.Closed;
                if (isClosed) area = pline.Area;
            }
            else if (entity is Polyline3d pline3d)
            {
                length = pline3d.Length;
                isClosed = pline3d.Closed;
                // A área de uma Polyline 3D pode não ser planar, o Civil 3D geralmente não expõe a propriedade Area diretamente para 3D no Polyline3d, 
                // mas a FeatureLine é planar. Vamos calcular área apenas para FeatureLine que exibe Area da Curve.
            }
            else if (entity is FeatureLine fLine)
            {
                length = fLine.Length3D;
                isClosed = fLine.Closed;
                if (isClosed) area = fLine.Area;
            }

            string text = $"{entity.Layer}\nComprimento: {length:F2} m";
            // Area appears only for closed shapes with positive area. For example, a closed
            // Polyline on layer LOTES with length 40.004 and area 100 gives "LOTES", "Comprimento:
            // 40.00 m" and "Área: 100.00 m²" on three lines, with a decimal point under a culture
            // that uses one.
            if (isClosed && area > 0)
            {
                text += $"\nÁrea: {area:F2} m²";
            }

            return text;
        }

        public static string GetFieldString(Entity entity)
        {
            // The object's in-memory id is written as a decimal integer inside an _ObjId field.
            // Both the field evaluation and the sync regex locate the object through this number.
            long oid = entity.ObjectId.OldIdPtr.ToInt64();
            string fieldText = $"%<\\AcObjProp Object(%<\\_ObjId {oid}>%).Layer>%";

            if (entity is Polyline pline)
            {
                // The \f format asks for two-decimal output, and \P starts a new MText paragraph,
                // so the layer, length and area each get their own line.
                string lengthField = $"%<\\AcObjProp Object(%<\\_ObjId {oid}>%).Length \\f \"%lu2%pr2\">%";
                fieldText += $"\\PComprimento: {lengthField} m";

                if (pline.Closed)
                {
                    string areaField = $"%<\\AcObjProp Object(%<\\_ObjId {oid}>%).Area \\f \"%lu2%pr2\">%";
                    fieldText += $"\\PÁrea: {areaField} m²";
                }
            }
            else if (entity is FeatureLine fLine)
            {
                // These values are fixed when the text is built, not fields. They change only when
                // the text is rebuilt, which the sync command does when its comparison finds a
                // difference.
                fieldText += $"\\PComprimento: {fLine.Length3D:F2} m";
                if (fLine.Closed) fieldText += $"\\PÁrea: {fLine.Area:F2} m²";
            }
            else if (entity is Polyline3d pline3d)
            {
                fieldText += $"\\PComprimento: {pline3d.Length:F2} m";
            }

            return fieldText;
        }
    }
}
