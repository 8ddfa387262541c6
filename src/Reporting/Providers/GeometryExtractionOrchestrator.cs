using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Reporting.Civil3D.Services;
using Reporting.Models;

namespace Reporting.Providers
{
    /// <summary>
    /// Orquestrador geométrico responsável por agregar as chamadas aos serviços de extração de pontos notáveis do alinhamento e perfis.
    /// Determina inteligentemente quais perfis devem ter sua lista de estações notáveis extraída com base nas configurações e seleção do usuário.
    /// </summary>
    public static class GeometryExtractionOrchestrator
    {
        /// <summary>
        /// Executa a extração completa de pontos geométricos do modelo em planta e elevação.
        /// </summary>
        /// <param name="alig">O alinhamento hospedeiro dos perfis.</param>
        /// <param name="profiles">A coleção de perfis presentes no alinhamento.</param>
        /// <param name="settings">As configurações de formatação e checkboxes personalizados.</param>
        /// <param name="selectedProfileNames">O conjunto de nomes de perfis marcados pelo usuário como ativos no formulário.</param>
        /// <returns>Objeto agregador contendo as listagens completas de pontos extraídos.</returns>
        public static GeometryExtractionResult Extract(Alignment alig, List<Profile> profiles, ReportFormatSettings settings, HashSet<string> selectedProfileNames)
        {
            // Each category that is switched off in settings stays as an empty collection, never
            // null, so callers can enumerate the result without checks.
            var result = new GeometryExtractionResult();

            // 1. Extrair Pontos Geométricos de Planta (Alinhamento)
            if (settings.IncludeGeometryPoints)
            {
                var alignmentGeoService = new AlignmentGeometryPointsService();
                result.AlignmentPoints = alignmentGeoService.ExtractGeometryPoints(alig.ObjectId);
            }

            // 2. Extrair Pontos Geométricos de Elevação (Perfis)
            if (settings.IncludeVerticalGeometryPoints)
            {
                var profileGeoService = new ProfileGeometryPointsService();
                // This uses the caller's top transaction, which may be null if the caller has not
                // started one.
                Baseline activeBaseline = CorridorDataExtractor.GetActiveBaseline(alig, alig.Database.TransactionManager.TopTransaction);

                foreach (Profile prof in profiles)
                {
                    string profName = prof.Name;
                    
                    // Determina se o perfil atual deve ter seus pontos extraídos:
                    // - Se o usuário marcou perfis específicos, o perfil deve constar na lista de nomes selecionados.
                    // - Se não há seleção manual, usa o perfil da linha de base ativa do corredor ou, sem corredor, o perfil de projeto.
                    bool isNameSelected = selectedProfileNames.Contains(profName);
                    // The profile is matched by ObjectId and not by name, since different profiles
                    // can share a name.
                    bool isActiveCorridorBaselineProfile = activeBaseline != null && activeBaseline.ProfileId == prof.ObjectId;
                    
                    bool shouldExtract;
                    // Any manual selection replaces the automatic rule completely; unselected
                    // profiles are then skipped, even the corridor baseline profile.
                    if (selectedProfileNames.Any())
                    {
                        shouldExtract = isNameSelected;
                    }
                    else
                    {
                        if (activeBaseline != null)
                        {
                            shouldExtract = isActiveCorridorBaselineProfile;
                        }
                        else
                        {
                            // With no selection and no corridor, every finished-grade profile is
                            // extracted, which may be several.
                            shouldExtract = prof.ProfileType == ProfileType.FG;
                        }
                    }

                    // Sobreposição de segurança estrita para perfis de terreno existente: se não se encaixa na regra de Projeto, ignora o pacote de terreno pesado.
                    if (!isNameSelected && prof.ProfileType == ProfileType.EG)
                    {
                        // An existing-ground profile is extracted only when it is selected by
                        // name, whatever the automatic rule decided.
                        shouldExtract = false;
                    }

                    if (shouldExtract)
                    {
                        // Keys are profile names, so a later profile with the same name overwrites
                        // the points of an earlier one.
                        result.ProfilePoints[profName] = profileGeoService.ExtractGeometryPoints(prof.ObjectId);
                    }
                }
            }

            return result;
        }
    }
}
