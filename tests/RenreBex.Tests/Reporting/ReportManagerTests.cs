/*
 * Checks that the reporting add-in exposes its RENREBEX_RELATORIOS command where the host finds
 * it. Then drives ReportManagerViewModel as the command builds it: it lists object types, plus the
 * objects and saved templates of the selected type, and hands the checked objects and chosen
 * template to the export and edit callbacks. Each test gets its own FileTemplateRepository under a
 * fresh name, and Dispose deletes that tree so saved templates never reach another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Reporting.Civil3D.Extractors;
using Reporting.Export;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Services;
using Reporting.Storage;
using Reporting.ViewModels;
using Xunit;

namespace RenreBex.Tests.Reporting
{
    [Collection("Drawing")]
    public class ReportManagerTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no hyphens, so each test instance stores its
        /// templates apart.
        /// </summary>
        private readonly FileTemplateRepository _repo = new FileTemplateRepository("RenreBex.Tests." + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Recursively deletes the directory two levels above TemplatesDirectory.
        /// </summary>
        public void Dispose() => Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(_repo.TemplatesDirectory)), true);

        [Fact]
        public void TheHostFindsTheReportManagerCommand()
        {
            Assembly addIn = typeof(ReportManagerViewModel).Assembly;
            var named = addIn.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type.FullName).ToArray();
            // The host scans every type when the assembly names no command class, so the test
            // accepts either no CommandClass attribute at all or one naming ReportingCommands.
            Assert.True(named.Length == 0 || named.Contains("RenreBex.Commands.ReportingCommands"));
            Assert.Contains(addIn.GetType("RenreBex.Commands.ReportingCommands", true).GetMethods().SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>()),
                a => a.GlobalName == "RENREBEX_RELATORIOS");
        }

        [Fact]
        public void TheManagerListsObjectsAndTemplatesOfATypeAndHandsTheCheckedOnesOn()
        {
            var drawing = new TestDrawing();
            drawing.Add(new Alignment { Name = "Eixo 1" });
            drawing.Add(new Alignment { Name = "Eixo 2" });
            SurfaceReportTests.Square(drawing, "Terreno", 100, 110);
            // Templates are saved under the provider's type name, TinSurface, not the display
            // name; the manager must still pair Resumo TIN with Superfície TIN.
            _repo.Save(new ReportTemplate { Name = "Notas de serviço", ReportType = "Alinhamento", FlowDocumentXaml = "<FlowDocument/>" });
            _repo.Save(new ReportTemplate { Name = "Resumo TIN", ReportType = "TinSurface", FlowDocumentXaml = "<FlowDocument/>" });
            // These record each call of the edit and export callbacks so the asserts can see what
            // was handed on.
            var edited = new List<(string, List<CivilObjectItem>, ReportTemplate)>();
            var exported = new List<(string, List<CivilObjectItem>, ReportTemplate, IReportExporter, bool)>();

            // As ReportingCommands builds it.
            var manager = new ReportManagerViewModel(
                new CivilDocumentService(new ICivilObjectExtractor[] { new AlignmentExtractor(), new TinSurfaceExtractor(), new VolumeSurfaceExtractor(), new NetworkExtractor() }),
                _repo,
                new ICivilObjectTokenProvider[] { new AlignmentTokenProvider(), new TinSurfaceTokenProvider(), new TinVolumeSurfaceTokenProvider(), new NetworkTokenProvider() },
                // The exporters write WPF documents, which Mono can't load.
                new IReportExporter[0],
                (type, items, template) => edited.Add((type, items, template)),
                (type, items, template, exporter, merge) => exported.Add((type, items, template, exporter, merge)));

            Assert.Equal(new[] { "Alinhamento", "Superfície TIN", "Superfície de Volume", "Rede de Tubulação" }, manager.ObjectTypes);
            Assert.Equal("Alinhamento", manager.SelectedObjectType);
            Assert.Equal(new[] { "Eixo 1", "Eixo 2" }, manager.Objects.Select(o => o.Name));
            // On creation the first type is selected, along with its only template.
            Assert.Equal("Notas de serviço", manager.SelectedTemplate.Name);
            Assert.Single(manager.Templates);

            manager.Objects[1].IsSelected = true;
            manager.MergeReports = true;
            manager.ExportCommand.Execute(null);
            manager.EditTemplateCommand.Execute(null);

            var (type, items, template, exporter, merge) = Assert.Single(exported);
            Assert.Equal("Alinhamento", type);
            Assert.Equal("Eixo 2", Assert.Single(items).Name);
            Assert.Equal("Notas de serviço", template.Name);
            // Null because no exporter is passed in.
            Assert.Null(exporter);
            Assert.True(merge);
            Assert.Same(template, Assert.Single(edited).Item3);

            // The TIN surfaces, with the templates the editor saved under the TIN provider's type.
            manager.SelectedObjectType = "Superfície TIN";
            Assert.Equal("Terreno", Assert.Single(manager.Objects).Name);
            Assert.Equal("Resumo TIN", Assert.Single(manager.Templates).Name);
            manager.Objects[0].IsSelected = true;
            // New template passes the checked object with a null template, unlike Edit, which
            // passed the selected template instance.
            manager.NewTemplateCommand.Execute(null);
            Assert.Equal(("Superfície TIN", "Terreno", (ReportTemplate)null),
                (edited[1].Item1, Assert.Single(edited[1].Item2).Name, edited[1].Item3));

            // With no template for the type, nothing is exported; one saved meanwhile shows after a refresh.
            manager.SelectedObjectType = "Superfície de Volume";
            Assert.Null(manager.SelectedTemplate);
            // With SelectedTemplate null, Export must not call back: the count stays at one.
            manager.ExportCommand.Execute(null);
            Assert.Single(exported);
            _repo.Save(new ReportTemplate { Name = "Volumes", ReportType = "TinVolumeSurface" });
            // A template saved after the type was selected appears only after RefreshTemplates,
            // which then selects it.
            manager.RefreshTemplates();
            Assert.Equal("Volumes", manager.SelectedTemplate.Name);
        }
    }
}
