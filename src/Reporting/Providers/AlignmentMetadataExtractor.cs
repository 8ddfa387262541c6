using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Reporting.Providers
{
    /// <summary>
    /// Classe auxiliar responsável por extrair metadados acoplados a objetos do Civil 3D, como códigos de pontos e feições de corredores.
    /// Atua de forma desacoplada em relação aos provedores de tokens para manter a arquitetura SOLID.
    /// </summary>
    public static class AlignmentMetadataExtractor
    {
        /// <summary>
        /// Extrai os nomes de Perfis e os códigos únicos dos Pontos de Corredor e Feições de Link associados ao alinhamento.
        /// </summary>
        /// <param name="alig">O alinhamento a ser inspecionado.</param>
        /// <returns>Tupla contendo a lista de nomes de Perfis, a lista de Códigos de Ponto sem duplicatas e a lista de Códigos de Link sem duplicatas.</returns>
        public static (HashSet<string>, HashSet<string>, HashSet<string>) Extract(Alignment alig)
        {
            // The three sets deduplicate with ordinal, case-sensitive comparison, so codes that
            // differ only in case are both kept.
            var profilesSet = new HashSet<string>();
            var pointCodesSet = new HashSet<string>();
            var linkCodesSet = new HashSet<string>();

            // A separate transaction is started here and committed at the end; every object opened
            // below is only valid inside this block.
            using (Transaction tr = alig.Database.TransactionManager.StartTransaction())
            {
                // 1. Extrair Perfis associados ao Alinhamento
                ObjectIdCollection profileIds = alig.GetProfileIds();
                foreach (ObjectId profId in profileIds)
                {
                    // The "as" cast yields null for an id that is not a Profile, and the Name read
                    // on the next line would then throw.
                    Profile profile = tr.GetObject(profId, OpenMode.ForRead) as Profile;
                    profilesSet.Add(profile.Name);
                }

                // 2. Extrair códigos do Corredor associado ao Alinhamento (Linha de Base ativa)
                Baseline activeBaseline = CorridorDataExtractor.GetActiveBaseline(alig, tr);
                // With no active baseline the point and link code sets come back empty, and only
                // the profile names are filled.
                if (activeBaseline != null)
                {
                    // The corridor is reached through the baseline, so the codes cover the whole
                    // corridor and not just the region tied to this alignment.
                    Corridor corridor = tr.GetObject(activeBaseline.CorridorId, OpenMode.ForRead) as Corridor;
                    
                    foreach (string ptCode in corridor.GetPointCodes())
                    {
                        // Codes are trimmed before they are added, so " TOP" and "TOP" count as
                        // one entry, and blank codes are dropped.
                        string trimmed = ptCode.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            pointCodesSet.Add(trimmed);
                        }
                    }

                    foreach (string linkCode in corridor.GetLinkCodes())
                    {
                        string trimmed = linkCode.Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            linkCodesSet.Add(trimmed);
                        }
                    }
                }

                // Commit is reached only when every read succeeds; an exception ends the using
                // block and the transaction is disposed without commit.
                tr.Commit();
            }

            return (profilesSet, pointCodesSet, linkCodesSet);
        }
    }
}
