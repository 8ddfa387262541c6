using Reporting.Civil3D.Services;
using System.Collections.Generic;
using System.Linq;

namespace Reporting.Providers
{
    /// <summary>
    /// Classe de resultados que reúne a coleção de todos os pontos notáveis geométricos extraídos do objeto Civil, 
    /// categorizados por alinhamento em planta e perfis em elevação.
    /// </summary>
    public class GeometryExtractionResult
    {
        /// <summary>
        /// Pontos geométricos notáveis extraídos do alinhamento em planta.
        /// </summary>
        public List<AlignmentNotablePoint> AlignmentPoints { get; set; } = new List<AlignmentNotablePoint>();

        /// <summary>
        /// Dicionário associando o nome de cada Perfil (eixo vertical) à sua respectiva coleção de pontos notáveis extraídos.
        /// </summary>
        public Dictionary<string, List<ProfileNotablePoint>> ProfilePoints { get; set; } = new Dictionary<string, List<ProfileNotablePoint>>();

        /// <summary>
        /// Retorna uma coleção única e não ordenada de todas as estações notáveis presentes tanto no alinhamento quanto nos perfis.
        /// </summary>
        /// <returns>Coleção de estações notáveis em metros decimais.</returns>
        public IEnumerable<double> GetAllNotableStations()
        {
            // Duplicates are kept. A station shared by the alignment and a profile, or by two
            // profiles, appears once per source, so callers needing unique values must filter
            // them.
            var stations = new List<double>();
            
            // Adiciona estações do alinhamento
            stations.AddRange(AlignmentPoints.Select(p => p.Station));
            
            // Adiciona estações de todos os perfis
            foreach (var kvp in ProfilePoints)
            {
                stations.AddRange(kvp.Value.Select(p => p.Station));
            }
            
            // Alignment stations come first, then the stations of each profile in dictionary
            // order. No sorting is applied.
            return stations;
        }
    }
}
