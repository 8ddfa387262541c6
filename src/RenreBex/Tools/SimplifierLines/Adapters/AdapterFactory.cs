using System;
using Autodesk.AutoCAD.DatabaseServices;
using RenreBex.Tools.Core.Utils;

namespace RenreBex.Tools.SimplifierLines.Adapters
{
    /// <summary>
    /// Maps a drawing entity to the adapter that reads and rewrites its vertices; returns null for
    /// unsupported types.
    /// </summary>
    public static class AdapterFactory
    {
        /// <summary>
        /// Instancia e retorna o adapter apropriado para a entidade de curva passada.
        /// Evita colisão com tipos nativos do AutoCAD e Civil 3D utilizando System.Object checking.
        /// </summary>
        public static ICurveAdapter Create(Entity entity)
        {
            Logger.Info($"AdapterFactory avaliando entidade: {entity.GetType().Name}");

            // Polyline is tested before Polyline3d; the two are distinct types, so each match is
            // exclusive.
            if (entity is Polyline polyline)
            {
                Logger.Info("PolylineAdapter instanciado.");
                return new PolylineAdapter(polyline);
            }

            if (entity is Polyline3d polyline3d)
            {
                Logger.Info("Polyline3dAdapter instanciado.");
                return new Polyline3dAdapter(polyline3d);
            }

            // Acesso genérico via TypeName para evitar declarações de assembly do Civil 3D aqui
            if (entity.GetType().Name == "FeatureLine")
            {
                Logger.Info("FeatureLineAdapter instanciado.");
                return new FeatureLineAdapter(entity);
            }

            Logger.Warning($"Nenhum adapter suporta a entidade {entity.GetType().Name}");
            // Callers must handle null, which means the entity is skipped.
            return null;
        }
    }
}
