/*
 * Checks the package configuration on disk. Creating a procedure must write Config.json and a
 * UTF-16 Main.vbsa with one Sub per handler, and saved settings must load back unchanged. Packing
 * must add a package.md5 that expanding checks and leaves out, and each packaging failure must map
 * to its own code. The last test does the same save and reopen through the server package class.
 * Each test works inside an AutoTempFolder, so its files are removed when the using block ends.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NationalInstruments.TDM.AnalysisServer.DevelopmentSDK;
using NationalInstruments.TDM.AnalysisServer.SharedObjects;
using NationalInstruments.TDM.Processing.MessageLibrary.MessageObjects;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem;
using NationalInstruments.TDM.Processing.NodeWorkerAdaptorDIAdem.EventObjects;
using NationalInstruments.TDM.Processing.Utils;
using Xunit;

public class PackageTests
{
    /// <summary>
    /// Handler names come from the adaptor rather than literals, so these checks follow
    /// GetEventName; null works as host because only the job type is read.
    /// </summary>
    static readonly string[] HandlerNames = new[] { JobType.Verify, JobType.Call, JobType.Finalize }
        .Select(type => NodeWorkerAdaptor.GetEventName(null, new JobRef { Type = type })).ToArray();

    static void AssertMainVbsa(string folder)
    {
        // Read as UTF-16 little-endian, which matches the byte order mark checked in the first
        // test.
        string text = File.ReadAllText(Path.Combine(folder, "Main.vbsa"), Encoding.Unicode);
        // Guards against two job types mapping to one name, which would let a single Sub satisfy
        // two of the checks below.
        Assert.Equal(3, HandlerNames.Distinct().Count());
        // The exact text "Sub OnCall( context )", spacing included, is required, not just the
        // name.
        foreach (string name in HandlerNames) Assert.Contains("Sub " + name + "( context )", text);
    }

    [Fact]
    public void CreateAnalysisProcedureWritesConfigurationAndScript()
    {
        using (var temp = new AutoTempFolder())
        {
            var config = new AnalysisPackageConfig();
            // The trailing separator marks the base folder, and the procedure is expected in a
            // Demo subfolder that config.Path must then equal.
            Assert.Equal(0, config.CreateAnalysisProcedure(temp.Path + Path.DirectorySeparatorChar, "Demo", "comment", "me"));
            string folder = Path.Combine(temp.Path, "Demo");
            Assert.Equal(folder, config.Path);
            // FF FE is the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(Path.Combine(folder, "Main.vbsa")).Take(2));
            AssertMainVbsa(folder);
            // Author is read back through the JSON loader, so it must have been written to
            // Config.json.
            Assert.Equal("me", AnalysisProcedureConfig.NewFromJson(folder).Author);
        }
    }

    [Fact]
    public void SavedProcedureLoadsBack()
    {
        using (var temp = new AutoTempFolder())
        {
            var config = new AnalysisPackageConfig
            {
                Name = "N", Description = "D", Author = "A", AnalysisMode = ExecutionMode.All, TimeOut = 42, QueryEnable = true
            };
            var parameters = new ArgumentCollection();
            parameters.Add("p", "1");
            config.Arguments = new VbsArgumentCollection(parameters);
            config.Tags = new VbsArgumentCollection(new ArgumentCollection());
            config.Tags._arguments.Add("t", "2");
            // Saved into the temp folder itself, so the loaded Path is expected to be that folder.
            config.SaveAnalysisProcedure(temp.Path);

            var loaded = new AnalysisPackageConfig();
            loaded.LoadAnalysisProcedure(temp.Path);
            // Id is generated on creation, so equal Ids show it was saved and read back rather
            // than made anew.
            Assert.Equal(config.AnalysisProcedure.Id, loaded.AnalysisProcedure.Id);
            Assert.Equal(new object[] { "N", "D", "A", ExecutionMode.All, 42, true, temp.Path },
                new object[] { loaded.Name, loaded.Description, loaded.Author, loaded.AnalysisMode, loaded.TimeOut, loaded.QueryEnable, loaded.Path });
            Assert.Equal(new object[] { "p", "1", "t", "2" },
                new[] { loaded.Arguments[0].Name, loaded.Arguments[0].Value, loaded.Tags[0].Name, loaded.Tags[0].Value });
        }
    }

    [Fact]
    public void PackageRoundTrip()
    {
        using (var temp = new AutoTempFolder())
        {
            var config = new AnalysisPackageConfig();
            config.CreateAnalysisProcedure(temp.Path + Path.DirectorySeparatorChar, "Demo", "", "");
            File.WriteAllText(Path.Combine(config.Path, "data.txt"), "x");
            string zip = Path.Combine(temp.Path, "Demo.zip"), expanded = Path.Combine(temp.Path, "Out");

            Assert.Equal(0, config.CreatePackage(config.Path, zip, false));
            // Entries are sorted ordinally because their order in the zip is not asserted;
            // package.md5 has to appear alongside the folder's three files.
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "Config.json", "Main.vbsa", "data.txt", "package.md5" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.Equal(0, config.ExpandPackage(zip, expanded));
            Assert.Equal("x", File.ReadAllText(Path.Combine(expanded, "data.txt")));
            // Expanding is expected to check and drop the digest file, so only the procedure's own
            // files land in the target.
            Assert.False(File.Exists(Path.Combine(expanded, "package.md5")));
        }
    }

    [Fact]
    public void PackageErrors()
    {
        using (var temp = new AutoTempFolder())
        {
            var config = new AnalysisPackageConfig();
            config.CreateAnalysisProcedure(temp.Path + Path.DirectorySeparatorChar, "Demo", "", "");
            string zip = Path.Combine(temp.Path, "Demo.zip");
            File.WriteAllText(zip, "old");
            // Refusing to overwrite must return nonzero and leave the old file's content in place.
            Assert.NotEqual(0, config.CreatePackage(config.Path, zip, false));
            Assert.Equal("old", File.ReadAllText(zip));

            Assert.Equal(0, config.CreatePackage(config.Path, zip, true));
            // Rewriting Main.vbsa inside the archive changes the folder's contents, which
            // ExpandPackage must report as -3.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var writer = new StreamWriter(archive.GetEntry("Main.vbsa").Open()))
                writer.Write("changed");
            Assert.Equal(-3, config.ExpandPackage(zip, Path.Combine(temp.Path, "Changed")));

            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
                archive.GetEntry("package.md5").Delete();
            Assert.Equal(-2, config.ExpandPackage(zip, Path.Combine(temp.Path, "NoMd5")));

            // An archive that does not exist gives -1, so all three failure codes are told apart:
            // -1 for this case, -2 for no digest, -3 for a mismatch.
            Assert.Equal(-1, config.ExpandPackage(Path.Combine(temp.Path, "missing.zip"), Path.Combine(temp.Path, "Missing")));
        }
    }

    [Fact]
    public void ServerProcedurePackageSavesAndOpens()
    {
        using (var temp = new AutoTempFolder())
        {
            // This constructor is expected to create the Demo procedure folder under the path,
            // which AssertMainVbsa then checks.
            var package = new AnalysisServerProcedurePackage(temp.Path, "Demo");
            string folder = Path.Combine(temp.Path, "Demo");
            AssertMainVbsa(folder);
            package.Author = "A";
            package.Description = "D";
            package.ExecutionMode = ExecutionMode.All;
            package.TimeOut = 7;
            package.QueryEnable = true;
            ((VbsArgumentCollection)package.Tags)._arguments.Add("t", "v");
            var arguments = new ArgumentCollection();
            arguments.Add("p", "1");
            package.Arguments = new VbsArgumentCollectionFullFeatured(arguments);
            package.Save();

            // The one-argument constructor opens an existing folder; ID, settings, tags and
            // arguments must all survive Save.
            var opened = new AnalysisServerProcedurePackage(folder);
            Assert.Equal(new object[] { package.ID, "Demo", "A", "D", ExecutionMode.All, 7, true, "t", "v", "p", "1" },
                new object[] { opened.ID, opened.Name, opened.Author, opened.Description, opened.ExecutionMode, opened.TimeOut,
                    opened.QueryEnable, ((VbsArgumentCollection)opened.Tags)[0].Name, ((VbsArgumentCollection)opened.Tags)[0].Value,
                    ((VbsArgumentCollection)opened.Arguments)[0].Name, ((VbsArgumentCollection)opened.Arguments)[0].Value });
        }
    }
}
