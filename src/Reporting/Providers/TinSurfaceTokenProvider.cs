using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;

namespace Reporting.Providers
{
    /// <summary>
    /// Provedor especializado para extração de propriedades estatísticas de Superfícies TIN (Triangulated Irregular Network) do Civil 3D.
    /// </summary>
    public class TinSurfaceTokenProvider : ICivilObjectTokenProvider
    {
        /// <summary>
        /// Tipo de objeto Civil suportado pelo provedor ("TinSurface").
        /// </summary>
        public string ObjectType => "TinSurface";

        /// <summary>
        /// Verifica se o provedor é compatível com o tipo de objeto escolhido pelo utilizador.
        /// </summary>
        /// <param name="civilObjectType">Tipo do objeto a ser analisado.</param>
        /// <returns>Verdadeiro se o objeto for uma superfície TIN.</returns>
        public bool CanHandle(string civilObjectType) => civilObjectType.Contains("TIN");

        /// <summary>
        /// Retorna os Tokens estáticos de metadados de superfície TIN suportados pelo motor de relatórios.
        /// </summary>
        /// <returns>Lista de tokens suportados.</returns>
        public IReadOnlyList<TemplateToken> GetTokens()
        {
            return new List<TemplateToken>
            {
                new TemplateToken { Category = "Superfície", Group = "Geral", Label = "Nome", Macro = "{{Surface.Name}}" },
                new TemplateToken { Category = "Superfície", Group = "Geral", Label = "Descrição", Macro = "{{Surface.Description}}" },
                new TemplateToken { Category = "Superfície", Group = "Geral", Label = "Camada (Layer)", Macro = "{{Surface.Layer}}" },
                new TemplateToken { Category = "Superfície", Group = "Geral", Label = "Estilo", Macro = "{{Surface.Style}}" },
                new TemplateToken { Category = "Superfície", Group = "Áreas", Label = "Área 2D", Macro = "{{Surface.Area2D}}" },
                new TemplateToken { Category = "Superfície", Group = "Áreas", Label = "Área 3D", Macro = "{{Surface.Area3D}}" },
                new TemplateToken { Category = "Superfície", Group = "Cotas", Label = "Cota Máxima", Macro = "{{Surface.MaxElevation}}" },
                new TemplateToken { Category = "Superfície", Group = "Cotas", Label = "Cota Mínima", Macro = "{{Surface.MinElevation}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Total de Pontos", Macro = "{{Surface.PointsCount}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Total de Triângulos", Macro = "{{Surface.TrianglesCount}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Área Máx. Triângulo", Macro = "{{Surface.MaxTriangleArea}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Área Mín. Triângulo", Macro = "{{Surface.MinTriangleArea}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Comp. Máx. Triângulo", Macro = "{{Surface.MaxTriangleLength}}" },
                new TemplateToken { Category = "Superfície", Group = "Geometria TIN", Label = "Comp. Mín. Triângulo", Macro = "{{Surface.MinTriangleLength}}" }
            };
        }

        /// <summary>
        /// Processa e extrai estatisticamente as propriedades de geometria triangular e volumes da superfície TIN selecionada.
        /// </summary>
        /// <param name="civilSurface">Objeto de superfície TIN do Civil 3D.</param>
        /// <param name="settings">Configurações de metadados do relatório.</param>
        /// <returns>Dicionário de tokens e seus valores resolvidos.</returns>
        public IDictionary<string, string> ResolveAll(object civilSurface, ReportFormatSettings settings)
        {
            // A non-TIN input returns an empty dictionary and not dash placeholders, so template
            // tokens are left unreplaced.
            if (!(civilSurface is Autodesk.Civil.DatabaseServices.TinSurface tinSurface))
                return new Dictionary<string, string>();

            // Name, description, layer and style are copied as they are, with no formatting
            // applied.
            var dict = new Dictionary<string, string>
            {
                ["{{Surface.Name}}"] = tinSurface.Name,
                ["{{Surface.Description}}"] = tinSurface.Description,
                ["{{Surface.Layer}}"] = tinSurface.Layer,
                ["{{Surface.Style}}"] = tinSurface.StyleName
            };

            var terrainProps = tinSurface.GetTerrainProperties();
            dict["{{Surface.Area2D}}"] = terrainProps.SurfaceArea2D.ToString(settings.AreaFormat);
            dict["{{Surface.Area3D}}"] = terrainProps.SurfaceArea3D.ToString(settings.AreaFormat);

            var genProps = tinSurface.GetGeneralProperties();
            dict["{{Surface.MaxElevation}}"] = genProps.MaximumElevation.ToString(settings.ElevationFormat);
            dict["{{Surface.MinElevation}}"] = genProps.MinimumElevation.ToString(settings.ElevationFormat);
            // Counts are formatted with the current culture's default integer format, with no
            // decimals setting.
            dict["{{Surface.PointsCount}}"] = genProps.NumberOfPoints.ToString();

            var tinProps = tinSurface.GetTinProperties();
            dict["{{Surface.TrianglesCount}}"] = tinProps.NumberOfTriangles.ToString();
            dict["{{Surface.MaxTriangleArea}}"] = tinProps.MaximumTriangleArea.ToString(settings.AreaFormat);
            dict["{{Surface.MinTriangleArea}}"] = tinProps.MinimumTriangleArea.ToString(settings.AreaFormat);
            // Triangle edge lengths are formatted with the elevation format, so they share the
            // elevation decimal count.
            dict["{{Surface.MaxTriangleLength}}"] = tinProps.MaximumTriangleLength.ToString(settings.ElevationFormat);
            dict["{{Surface.MinTriangleLength}}"] = tinProps.MinimumTriangleLength.ToString(settings.ElevationFormat);

            return dict;
        }
    }
}
