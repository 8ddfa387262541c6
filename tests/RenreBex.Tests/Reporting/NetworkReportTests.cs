/*
 * Builds a pipe network with one pipe and one structure. Checks that the network extractor and the
 * data service return the Network itself, and checks the tokens that NetworkTokenProvider resolves
 * from a page list of pipe, structure and network, including "-" for a structure the page lacks.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Reporting.Civil3D.Extractors;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Services;
using Xunit;

namespace RenreBex.Tests.Reporting
{
    [Collection("Drawing")]
    public class NetworkReportTests
    {
        [Fact]
        public void ANetworkPageResolvesTheNetworkItsPipeAndItsStructure()
        {
            var drawing = new TestDrawing();
            var network = drawing.Add(new Network { Name = "Rede Pluvial", Description = "Drenagem", PartsListName = "Concreto" });
            // From (0,0,100) to (30,40,99): the plan length is the 3-4-5 hypotenuse, 50, and the 1
            // m drop over it gives the 2.00 % slope asserted below.
            var pipe = drawing.Add(new Pipe { Name = "T-01", NetworkId = network.ObjectId, InnerDiameterOrWidth = 0.6,
                StartPoint = new Point3d(0, 0, 100), EndPoint = new Point3d(30, 40, 99) });
            // Depth is rim minus sump, 102.4 - 99.1 = 3.3, and the northing is the Y of the
            // location, 20.
            var structure = drawing.Add(new Structure { Name = "PV-01", NetworkId = network.ObjectId, RimElevation = 102.4,
                SumpElevation = 99.1, Location = new Point3d(10, 20, 0) });

            var items = new CivilDocumentService(new ICivilObjectExtractor[] { new NetworkExtractor() }).GetObjectsByType("Rede de Tubulação");
            var objects = new CivilDataService().GetObjects(items);
            // Assert.Same: the object handed to the provider is the Network instance itself.
            Assert.Same(network, objects[0]);

            // One page of a network report: its network, one pipe and one structure, as NetworkReportStrategy puts them.
            var page = new NetworkTokenProvider().ResolveAll(new List<object> { pipe, structure, network }, new ReportFormatSettings());

            Assert.Equal("Rede Pluvial", page["{{Net.Name}}"]);
            Assert.Equal("Drenagem", page["{{Net.Description}}"]);
            Assert.Equal("Concreto", page["{{Net.Family}}"]);
            Assert.Equal("T-01", page["{{Pipe.Name}}"]);
            Assert.Equal("50.000", page["{{Pipe.Length2D}}"]);
            Assert.Equal("2.00%", page["{{Pipe.Slope}}"]);
            Assert.Equal("0.600", page["{{Pipe.InnerDiameter}}"]);
            Assert.Equal("99.000", page["{{Pipe.EndZ}}"]);
            Assert.Equal("3.300", page["{{Structure.Depth}}"]);
            Assert.Equal("20.0000", page["{{Structure.Northing}}"]);
            // A page with more pipes than structures: what it lacks prints "-".
            Assert.Equal("-", new NetworkTokenProvider().ResolveAll(new List<object> { pipe, network }, new ReportFormatSettings())["{{Structure.Name}}"]);
        }
    }
}
