/*
 * Publishes the report tokens for drainage and sewer networks, pipes and structures, and resolves
 * them from one object or a sequence of objects. ResolveAll first fills every macro from GetTokens
 * with "-". It then takes the network fields from the last Network in the input and overwrites the
 * pipe and structure fields while walking the items in order, so when several are passed the last
 * pipe and the last structure win. Tokens with no matching object keep "-".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;

namespace Reporting.Providers
{
    public class NetworkTokenProvider : ICivilObjectTokenProvider
    {
        /// <summary>
        /// CanHandle does not compare against this value: any type name containing "Rede" or
        /// "Pipe", case-sensitive, selects this provider.
        /// </summary>
        public string ObjectType => "Redes de Drenagem e Esgoto";

        /// <summary>
        /// Verifica se o provedor é compatível com o tipo de objeto escolhido pelo utilizador.
        /// </summary>
        /// <param name="civilObjectType">Tipo do objeto a ser analisado.</param>
        /// <returns>Verdadeiro se o objeto for uma rede.</returns>
        public bool CanHandle(string civilObjectType) => 
            civilObjectType.Contains("Rede") || civilObjectType.Contains("Pipe");

        /// <summary>
        /// Lista os tokens disponíveis para extração de dados de redes, tubos e caixas de inspeção.
        /// </summary>
        /// <returns>Lista de tokens suportados.</returns>
        public IReadOnlyList<TemplateToken> GetTokens()
        {
            // A new list is built on every call. ResolveAll uses this list to seed its defaults,
            // so any token added here automatically resolves to "-" until code fills it.
            return new List<TemplateToken>
            {
                new TemplateToken { Category = "Dados da Rede", Group = "Geral", Label = "Nome", Macro = "{{Net.Name}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Geral", Label = "Descrição", Macro = "{{Net.Description}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Geral", Label = "Família", Macro = "{{Net.Family}}" },
                
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Nome", Macro = "{{Pipe.Name}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Diâmetro Interno", Macro = "{{Pipe.InnerDiameter}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Comprimento 2D", Macro = "{{Pipe.Length2D}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Declividade", Macro = "{{Pipe.Slope}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Coord Inicial X (Leste)", Macro = "{{Pipe.StartX}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Coord Inicial Y (Norte)", Macro = "{{Pipe.StartY}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Elevação Inicial (Z)", Macro = "{{Pipe.StartZ}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Coord Final X (Leste)", Macro = "{{Pipe.EndX}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Coord Final Y (Norte)", Macro = "{{Pipe.EndY}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Tubos (Pipes)", Label = "Elevação Final (Z)", Macro = "{{Pipe.EndZ}}" },

                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Nome", Macro = "{{Structure.Name}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Elevação do Topo (Tampa)", Macro = "{{Structure.Rim}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Elevação do Fundo", Macro = "{{Structure.Sump}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Profundidade", Macro = "{{Structure.Depth}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Coordenada X (Leste)", Macro = "{{Structure.Easting}}" },
                new TemplateToken { Category = "Dados da Rede", Group = "Estruturas (PVs)", Label = "Coordenada Y (Norte)", Macro = "{{Structure.Northing}}" }
            };
        }

        /// <summary>
        /// Processa e extrai as propriedades físicas e geométricas de redes de drenagem, tubos e caixas de inspeção.
        /// </summary>
        /// <param name="civilObject">Objeto de rede, tubo ou estrutura do Civil 3D.</param>
        /// <param name="settings">Configurações de metadados do relatório.</param>
        /// <returns>Dicionário de tokens e seus valores resolvidos.</returns>
        public IDictionary<string, string> ResolveAll(object civilObject, ReportFormatSettings settings)
        {
            var dict = new Dictionary<string, string>();
            // Seeding means the returned dictionary always holds every macro, even when the input
            // has no network, pipe or structure.
            foreach (var token in GetTokens()) dict[token.Macro] = "-";

            // Builds fixed-point format strings from the decimal counts in settings: for example,
            // ElevationDecimals 3 gives "F3", which prints 100.4567 as "100.457".
            string elFmt = $"F{settings.ElevationDecimals}";
            string ofsFmt = $"F{settings.OffsetDecimals}";
            string coordFmt = $"F{settings.CoordinateDecimals}";

            // A single object is wrapped in a one-item array so the same loop handles both forms.
            // A null input becomes one null item, which matches no type, so every token stays "-".
            var items = civilObject as IEnumerable<object> ?? new object[] { civilObject };

            // The network fields come from the last Network in the sequence. Family is filled from
            // the parts list name.
            if (items.OfType<Network>().LastOrDefault() is Network net)
            {
                dict["{{Net.Name}}"] = net.Name;
                dict["{{Net.Description}}"] = net.Description;
                dict["{{Net.Family}}"] = net.PartsListName;
            }

            foreach (var item in items)
            {
                if (item is Pipe pipe)
                {
                    dict["{{Pipe.Name}}"] = pipe.Name;
                    dict["{{Pipe.InnerDiameter}}"] = pipe.InnerDiameterOrWidth.ToString(ofsFmt);
                    dict["{{Pipe.Length2D}}"] = pipe.Length2D.ToString(ofsFmt);
                    
                    // Slope is the drop from start to end over the 2D length, as a percentage:
                    // start Z 100.50, end Z 100.00 and length 50 give 0.5 / 50 × 100 = 1.00. A
                    // zero length yields 0 instead of a division.
                    double slope = pipe.Length2D > 0 ? ((pipe.StartPoint.Z - pipe.EndPoint.Z) / pipe.Length2D) * 100.0 : 0;
                    // The absolute value with fixed "F2" hides the flow direction and ignores the
                    // decimal settings, so -1.00 and 1.00 both print "1.00%".
                    dict["{{Pipe.Slope}}"] = Math.Abs(slope).ToString("F2") + "%";
                    
                    dict["{{Pipe.StartX}}"] = pipe.StartPoint.X.ToString(coordFmt);
                    dict["{{Pipe.StartY}}"] = pipe.StartPoint.Y.ToString(coordFmt);
                    dict["{{Pipe.StartZ}}"] = pipe.StartPoint.Z.ToString(elFmt);
                    dict["{{Pipe.EndX}}"] = pipe.EndPoint.X.ToString(coordFmt);
                    dict["{{Pipe.EndY}}"] = pipe.EndPoint.Y.ToString(coordFmt);
                    dict["{{Pipe.EndZ}}"] = pipe.EndPoint.Z.ToString(elFmt);
                }
                else if (item is Structure struc)
                {
                    dict["{{Structure.Name}}"] = struc.Name;
                    dict["{{Structure.Rim}}"] = struc.RimElevation.ToString(elFmt);
                    dict["{{Structure.Sump}}"] = struc.SumpElevation.ToString(elFmt);
                    // Depth is rim minus sump, printed with the offset decimals: 105.20 − 102.70
                    // gives 2.50.
                    dict["{{Structure.Depth}}"] = (struc.RimElevation - struc.SumpElevation).ToString(ofsFmt);
                    dict["{{Structure.Easting}}"] = struc.Location.X.ToString(coordFmt);
                    dict["{{Structure.Northing}}"] = struc.Location.Y.ToString(coordFmt);
                }
            }

            return dict;
        }
    }
}
