/*
 * Publishes the report tokens for a TIN volume surface and resolves them. ResolveAll reads the
 * general and TIN statistics and the adjusted cut, fill and net volumes from the surface itself.
 * It then opens the base and comparison surfaces by their ids to read their names and 2D/3D areas.
 * Those lookups reuse the caller's top transaction when one is open; otherwise ResolveAll starts
 * its own and closes it before returning. Every one of the fifteen tokens gets a value in any run
 * that does not throw.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;

namespace Reporting.Providers
{
    public class TinVolumeSurfaceTokenProvider : ICivilObjectTokenProvider
    {
        /// <summary>
        /// CanHandle matches any type name containing "Volume", case-sensitive, not this exact
        /// value.
        /// </summary>
        public string ObjectType => "TinVolumeSurface";

        /// <summary>
        /// Verifica se o provedor é compatível com o tipo de objeto escolhido pelo utilizador.
        /// </summary>
        /// <param name="civilObjectType">Tipo do objeto a ser analisado.</param>
        /// <returns>Verdadeiro se o objeto for uma superfície de volume.</returns>
        public bool CanHandle(string civilObjectType) => civilObjectType.Contains("Volume");

        /// <summary>
        /// The list is rebuilt on each call. Each macro here is written by ResolveAll, including
        /// the fallback branches for surfaces that cannot be opened.
        /// </summary>
        public IReadOnlyList<TemplateToken> GetTokens()
        {
            return new List<TemplateToken>
            {
                new TemplateToken { Category = "Superfície de Volume", Group = "Geral", Label = "Nome", Macro = "{{Surface.Name}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Geral", Label = "Descrição", Macro = "{{Surface.Description}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Cotas", Label = "Cota Máxima", Macro = "{{Surface.MaxElevation}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Cotas", Label = "Cota Mínima", Macro = "{{Surface.MinElevation}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Geometria", Label = "Qtd. Pontos", Macro = "{{Surface.NumberOfPoints}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Geometria", Label = "Qtd. Triângulos", Macro = "{{Surface.NumberOfTriangles}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Base", Label = "Nome Sup. Base", Macro = "{{Volume.BaseName}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Base", Label = "Área 2D Base", Macro = "{{Volume.BaseArea2D}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Base", Label = "Área 3D Base", Macro = "{{Volume.BaseArea3D}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Comparação", Label = "Nome Sup. Comp", Macro = "{{Volume.CompName}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Comparação", Label = "Área 2D Comp", Macro = "{{Volume.CompArea2D}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Superfície Comparação", Label = "Área 3D Comp", Macro = "{{Volume.CompArea3D}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Volumes Ajustados", Label = "Volume de Corte", Macro = "{{Volume.AdjustedCut}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Volumes Ajustados", Label = "Volume de Aterro", Macro = "{{Volume.AdjustedFill}}" },
                new TemplateToken { Category = "Superfície de Volume", Group = "Volumes Ajustados", Label = "Volume Líquido", Macro = "{{Volume.AdjustedNet}}" }
            };
        }

        /// <summary>
        /// Always returns null, so this provider yields no per-station rows.
        /// </summary>
        public List<Dictionary<string, string>> ResolveStations(object civilObject, ReportFormatSettings settings) => null;

        /// <summary>
        /// Processa as superfícies de terreno base e de comparação associadas ao volume, extraindo áreas e volumes ajustados acumulados.
        /// </summary>
        /// <param name="civilSurface">Objeto de superfície de volume do Civil 3D.</param>
        /// <param name="settings">Configurações de metadados do relatório.</param>
        /// <returns>Dicionário de tokens e seus valores resolvidos.</returns>
        public IDictionary<string, string> ResolveAll(object civilSurface, ReportFormatSettings settings)
        {
            // The direct cast requires a TinVolumeSurface: any other type throws
            // InvalidCastException here instead of returning an empty dictionary.
            var volSurface = (TinVolumeSurface)civilSurface;
            // There is no "-" seeding here. Every key is written explicitly below, and the base
            // and comparison branches each have a fallback.
            var dict = new Dictionary<string, string>();
            
            dict["{{Surface.Name}}"] = volSurface.Name;
            dict["{{Surface.Description}}"] = volSurface.Description;
            
            var genProps = volSurface.GetGeneralProperties();
            // ElevationFormat, VolumeFormat and AreaFormat are used as complete .NET format
            // strings, not as decimal counts.
            dict["{{Surface.MaxElevation}}"] = genProps.MaximumElevation.ToString(settings.ElevationFormat);
            dict["{{Surface.MinElevation}}"] = genProps.MinimumElevation.ToString(settings.ElevationFormat);
            dict["{{Surface.NumberOfPoints}}"] = genProps.NumberOfPoints.ToString();
            
            var tinProps = volSurface.GetTinProperties();
            dict["{{Surface.NumberOfTriangles}}"] = tinProps.NumberOfTriangles.ToString();

            var volProps = volSurface.GetVolumeProperties();
            // The cut, fill and net values come from the volume surface's own properties and do
            // not depend on opening the base or comparison surface.
            dict["{{Volume.AdjustedCut}}"] = volProps.AdjustedCutVolume.ToString(settings.VolumeFormat);
            dict["{{Volume.AdjustedFill}}"] = volProps.AdjustedFillVolume.ToString(settings.VolumeFormat);
            dict["{{Volume.AdjustedNet}}"] = volProps.AdjustedNetVolume.ToString(settings.VolumeFormat);

            var db = volSurface.Database;
            var tr = db.TransactionManager.TopTransaction;
            bool created = false;
            // A transaction is started only when none is active. The created flag records
            // ownership, so only a transaction started here is committed and disposed.
            if (tr == null) { tr = db.TransactionManager.StartTransaction(); created = true; }
            try
            {
                ObjectId baseId = volProps.BaseSurface;
                ObjectId compId = volProps.ComparisonSurface;

                // If the object behind the base id is not a TinSurface, the name falls back to
                // "Desconhecida" and both areas to "0", so the tokens never stay missing.
                if (tr.GetObject(baseId, OpenMode.ForRead) is TinSurface baseSurf)
                {
                    dict["{{Volume.BaseName}}"] = baseSurf.Name;
                    dict["{{Volume.BaseArea2D}}"] = baseSurf.GetTerrainProperties().SurfaceArea2D.ToString(settings.AreaFormat);
                    dict["{{Volume.BaseArea3D}}"] = baseSurf.GetTerrainProperties().SurfaceArea3D.ToString(settings.AreaFormat);
                }
                else
                {
                    dict["{{Volume.BaseName}}"] = "Desconhecida";
                    dict["{{Volume.BaseArea2D}}"] = "0";
                    dict["{{Volume.BaseArea3D}}"] = "0";
                }

                // The comparison surface is handled the same way as the base, with its own
                // independent fallback values.
                if (tr.GetObject(compId, OpenMode.ForRead) is TinSurface compSurf)
                {
                    dict["{{Volume.CompName}}"] = compSurf.Name;
                    dict["{{Volume.CompArea2D}}"] = compSurf.GetTerrainProperties().SurfaceArea2D.ToString(settings.AreaFormat);
                    dict["{{Volume.CompArea3D}}"] = compSurf.GetTerrainProperties().SurfaceArea3D.ToString(settings.AreaFormat);
                }
                else
                {
                    dict["{{Volume.CompName}}"] = "Desconhecida";
                    dict["{{Volume.CompArea2D}}"] = "0";
                    dict["{{Volume.CompArea3D}}"] = "0";
                }
            }
            finally { if (created) { tr.Commit(); tr.Dispose(); } }

            // On success the dictionary holds exactly the fifteen macros listed in GetTokens.
            return dict;
        }
    }
}
