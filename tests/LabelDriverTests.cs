/*
 * Tests the label drivers that DriverManager loads, checking what they print by reading the files
 * written under a per-test temporary folder. The constructor creates that folder with a pdf
 * subfolder and points printing at it before any test runs. Dispose deletes the whole folder
 * afterwards. Helpers write layout files, read a printer's jobs in name order and change one
 * driver setting by name. The tests cover driver lookup by file name, CrystalDriver printing with
 * and without a connection string, its Test, PrintTestReport and GetFile members, and the PDF
 * driver printing through an InstalledPrinterBM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CylaLia.LabelPrinting.API;
using CylaLia.LabelPrinting.Core;
using CylaLia.LabelPrinting.Drivers;
using Xunit;

namespace CylaLia.Tests
{
    /// <summary>
    /// The label drivers as the program loads them from Drivers/, printing on the stand-ins:
    /// the Crystal Reports engine ($CRYSTAL_PRINT_DIR), the SAP DI API and lp ($LP_PRINT_DIR).
    /// </summary>
    public class LabelDriverTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so a fresh GUID here gives every test its
        /// own folder to create and delete.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "labeldrivers-" + Guid.NewGuid().ToString("N"));
        private readonly string pdfDir;
        private readonly DriverManager manager = new DriverManager();

        public LabelDriverTests()
        {
            pdfDir = Directory.CreateDirectory(Path.Combine(dir, "pdf")).FullName;
            // Printing is expected to land under dir: Jobs reads dir/crystal/<printer>, and the
            // PDF test reads dir/lp/<printer>.
            ProxySite.UsePrinterStandIns(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the pdf, crystal, lp and sap subfolders that the
            // tests create.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a layout and returns its path. Tests pass that path, encoded as bytes, as the
        /// Report's file, so the driver reads the layout from disk.
        /// </summary>
        private string Layout(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string[] Jobs(string printer)
        {
            var printerDir = Path.Combine(dir, "crystal", printer);
            // Sorting by file name gives jobs in a stable order. A printer that never printed has
            // no folder, and it gives an empty array instead of throwing.
            return Directory.Exists(printerDir) ? Directory.GetFiles(printerDir).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        private List<IDriverProperty> SettingsWith(IDriver driver, string name, object value)
        {
            // Changes the setting inside the list the driver returns and hands that same list
            // back. First throws if no setting has that name.
            var settings = driver.DriverSettings;
            settings.First(s => s.ParameterName == name).Value = value;
            return settings;
        }

        [Fact]
        public void DriverManager_LoadsBothDriversByFileName_AndNullForAnAbsentOne()
        {
            // The sort keeps the check independent of the order in which drivers are loaded.
            Assert.Equal(new[] { "CrystalDriver", "PDFDriver" }, manager.GetDriverNames().OrderBy(n => n));
            Assert.Equal("CrystalDriver", manager.GetDriverFromFilename("CrystalDriver.dll").DriverName);
            Assert.Equal("PDFDriver", manager.GetDriverFromFilename("PDFDriver.dll").DriverName);
            // An unknown file name gives null rather than an exception.
            Assert.Null(manager.GetDriverFromFilename("Absent.dll"));
        }

        [Fact]
        public void CrystalPrint_PrintsEachCopyAndSavesPdfs_MissingLayoutGivesError3()
        {
            var driver = manager.GetDriverFromFilename("CrystalDriver.dll");
            var settings = SettingsWith(driver, "OutputPathPDF", pdfDir);
            var layout = Layout("label.rpt", "LABEL {Item}");
            // NoOfCopies 3 should give three jobs. RequestId 7 and Counter 2 appear in the PDF
            // names Lbl7_2_0 to Lbl7_2_2, one for each copy index from 0 to 2.
            var rp = new RunParameters { RequestId = "7", TemplateCode = "T1", Counter = 2, NoOfCopies = 3, PrinterCode = "ZebraA" };

            var result = driver.Print(new Report("Lbl", Encoding.ASCII.GetBytes(layout)), rp, settings);

            Assert.True(result.Success, result.ToString());
            var jobs = Jobs("ZebraA");
            Assert.Equal(3, jobs.Length);
            // Every job holds the layout path followed by the layout's text, so each copy printed
            // the same layout.
            Assert.All(jobs, j => Assert.Contains("layout=" + layout + "\nLABEL {Item}", j));
            Assert.Equal(new[] { "Lbl7_2_0.pdf", "Lbl7_2_1.pdf", "Lbl7_2_2.pdf" },
                Directory.GetFiles(pdfDir).Select(Path.GetFileName).OrderBy(f => f));

            // The report bytes name a file that was never written.
            var missing = driver.Print(new Report("Gone", Encoding.ASCII.GetBytes(Path.Combine(dir, "gone.rpt"))), rp, settings);

            // There is exactly one error, keyed 3, and still only three jobs, so a missing layout
            // prints nothing.
            Assert.Equal(3, Assert.Single(missing.Errors).Key);
            Assert.Equal(3, Jobs("ZebraA").Length);
        }

        [Fact]
        public void CrystalPrintWithConnection_SplitsNdbFromServer_AndSetsReportParameters()
        {
            var driver = manager.GetDriverFromFilename("CrystalDriver.dll");
            var settings = SettingsWith(driver, "OutputPathPDF", pdfDir);
            var layout = Layout("invoice.rpt", "INVOICE");
            var rp = new RunParameters { RequestId = "9", TemplateCode = "T2", Counter = 1, PrinterCode = "ZebraB" };
            // Report parameters show up in the job and in the PDF as name=value lines.
            var repParameters = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("DocKey@", "42") };

            // The serverName value NDB1@SQL01 is split at the @. The part before it joins the
            // database as NDB1/SBODEMO, and SQL01 becomes the server in logon=manager@SQL01.
            var result = driver.Print(new Report("Inv", Encoding.UTF8.GetBytes(layout)), rp, repParameters,
                "serverName=NDB1@SQL01;databaseName=SBODEMO;userName=manager;password=pw", settings);

            Assert.True(result.Success, result.ToString());
            var job = Assert.Single(Jobs("ZebraB"));
            Assert.Contains("logon=manager@SQL01;DATABASENAME=NDB1/SBODEMO\n", job);
            Assert.Contains("DocKey@=42\n", job);
            // With a connection, the PDF is named RequestId_TemplateCode_Counter_copy, here
            // 9_T2_1_0, and the report name Inv is not used.
            Assert.Equal(Path.Combine(pdfDir, "9_T2_1_0.pdf"), result.OutputFilePdf);
            Assert.Contains("DocKey@=42", File.ReadAllText(result.OutputFilePdf));
        }

        [Fact]
        public void CrystalTest_PrintsTheLayout_AndTestReportAndGetFileComeFromSap()
        {
            // dynamic lets the test call Test, PrintTestReport and GetFile by name on the object
            // that GetDriverFromFilename returns.
            dynamic crystal = manager.GetDriverFromFilename("CrystalDriver.dll");
            var sapDir = Directory.CreateDirectory(Path.Combine(dir, "sap")).FullName;
            // A random code keeps the layout fetched into CommonApplicationData apart from layouts
            // left by other runs.
            var code = "TST" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(Path.Combine(sapDir, code + ".rpt"), "SAP LAYOUT");
            // This CompanyService is built on sapDir, where the layout named code.rpt was just
            // written.
            var companyService = new SAPbobsCOM.CompanyService(sapDir);

            PrintResult test = crystal.Test("ZebraC", Layout("test.rpt", "TEST LABEL"));
            Assert.True(test.Success, test.ToString());
            Assert.Contains("TEST LABEL", Assert.Single(Jobs("ZebraC")));

            // The layout is fetched by its code into CommonApplicationData/CylaLia/Crystal and
            // printed from there.
            PrintResult fromSap = crystal.PrintTestReport("ZebraC", companyService, "SBODEMO", "SQL01", "manager", "pw", "", code);
            string fetched = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CylaLia", "Crystal", code + ".rpt");
            try
            {
                Assert.True(fromSap.Success, fromSap.ToString());
                // Index 1 is the second job on ZebraC. With no @ in the server name there is no
                // DATABASENAME entry, only server/database after the user.
                Assert.Contains("SAP LAYOUT\nlogon=manager@SQL01/SBODEMO\n", Jobs("ZebraC")[1]);
                // Test left PrintToFile as the only setting, so no PDF is saved beside the layout.
                Assert.Equal(new[] { fetched }, Directory.GetFiles(Path.GetDirectoryName(fetched), code + "*"));
            }
            finally
            {
                // The fetched layout sits outside dir, so it is removed here even when an
                // assertion fails.
                File.Delete(fetched);
            }

            var copy = Path.Combine(dir, "copy.rpt");
            Assert.True(crystal.GetFile(code, copy, companyService));
            Assert.Equal("SAP LAYOUT", File.ReadAllText(copy));
            // An unknown code gives false rather than an exception.
            Assert.False(crystal.GetFile("NOPE", Path.Combine(dir, "nope.rpt"), companyService));
        }

        [Fact]
        public void PdfDriver_PrintsThePdfThroughLpWithItsCopies()
        {
            var driver = manager.GetDriverFromFilename("PDFDriver.dll");
            // The driver is reached through InstalledPrinterBM.Print, which hands the report, run
            // parameters and settings to the driver assigned here.
            var printer = new InstalledPrinterBM();
            printer.AssignADriver(driver);
            var pdf = Layout("doc.pdf", "%PDF-1.4 label");
            var rp = new RunParameters { StringPar1 = "Test", PrinterCode = "LaserA", NoOfCopies = 2 };
            var report = new Report { ReportFile = Encoding.ASCII.GetBytes(pdf), ReportName = pdf };

            // PhysicalName picks the lp printer, and NoOfCopies 2 gives two files, doc.pdf.1 and
            // doc.pdf.2, under dir/lp/LaserA.
            var result = printer.Print("Laser", rp, report, SettingsWith(driver, "PhysicalName", "LaserA"));

            Assert.True(result.Success, result.ToString());
            var printed = Path.Combine(dir, "lp", "LaserA");
            Assert.Equal(new[] { "doc.pdf.1", "doc.pdf.2" }, Directory.GetFiles(printed).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("%PDF-1.4 label", File.ReadAllText(Path.Combine(printed, "doc.pdf.2")));
        }
    }
}
