using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Reporting.Models;
using Reporting.Services;
using Reporting.TemplateEngine;
using Reporting.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace Reporting.Generation.Estrategies
{
    /// <summary>
    /// Builds one page per index, pairing the i-th pipe with the i-th structure.
    /// </summary>
    public class NetworkReportStrategy : IReportGenerationStrategy
    {
        public bool CanHandle(ICivilObjectTokenProvider provider)
        {
            return provider is NetworkTokenProvider;
        }

        public FlowDocument Generate(ICivilObjectTokenProvider provider, ITemplateEngine engine, string templateXaml, List<object> civilObjects, ReportFormatSettings settings)
        {
            // 1. Extrair todos os Pipes e Structures válidos da seleção
            var pipeIds = new List<Pipe>();
            var structIds = new List<Structure>();

            // Network children are opened inside this transaction; the Pipe and Structure objects
            // are read again after Commit, when sorting and resolving tokens.
            using (var trans = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                foreach (var obj in civilObjects)
                {
                    if (obj is Network net)
                    {
                        // Se um RAIO ou REDE principal for clicada, puxa tudo o que está espetado nela
                        foreach (var pId in net.GetPipeIds())
                            pipeIds.Add(trans.GetObject(pId, OpenMode.ForRead) as Pipe);
                        // A pipe or structure selected on its own and also through its network is
                        // added twice.
                        foreach (var sId in net.GetStructureIds())
                            structIds.Add(trans.GetObject(sId, OpenMode.ForRead) as Structure);
                    }
                    else if (obj is Pipe p) pipeIds.Add(p);
                    else if (obj is Structure s) structIds.Add(s);
                }
                trans.Commit();
            }

            // 2. Ordenar por Nome (ex: PT.001, StrmTech.001, Poço.001)
            pipeIds = pipeIds.OrderBy(p => p.Name).ToList();
            // Sorting by name pairs pipes and structures by their position in each sorted list,
            // not by how they are connected.
            structIds = structIds.OrderBy(s => s.Name).ToList();

            // 3. Determinar a quantidade de blocos (caso tenhamos 10 pipes e 2 poços, faremos 10 blocos)
            int maxCount = Math.Max(pipeIds.Count, structIds.Count);
            var blocksTokensList = new List<IDictionary<string, string>>();

            // With 10 pipes and 2 structures, pages 0-1 get a pipe and a structure and pages 2-9
            // get a pipe only. An empty selection gives no pages.
            for (int i = 0; i < maxCount; i++)
            {
                var currentCivilObjects = new List<object>();
                if (i < pipeIds.Count) currentCivilObjects.Add(pipeIds[i]);
                if (i < structIds.Count) currentCivilObjects.Add(structIds[i]);
                // The selected network goes on every page, for its {{Net.*}} tokens.
                currentCivilObjects.AddRange(civilObjects.OfType<Network>());

                // Extrai/Resolve os tokens apenas daqueles dois itens desta "página"
                var pageTokens = provider.ResolveAll(currentCivilObjects, settings);
                blocksTokensList.Add(pageTokens);
            }

            // 4. Renderiza as folhas e injeta os Quebras de Página
            return engine.RenderRepeatingBlocks(templateXaml, blocksTokensList);
        }
    }
}
