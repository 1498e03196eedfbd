/*
 * Round-trips configuration files. lung.ini is read, edited, written and read again; the
 * ASLident.txt serial number is read, written and deleted through Ident; a VR3 file passes through
 * its XML-serializable module list. Comparisons use VR3ConfigHandlerTests.Flatten, whose lines
 * read "module variable type value unit".
 */
using System.Xml.Serialization;
using ASLFileHandler;

namespace Tests;

public class INIConfigHandlerTests
{
    /// <summary>
    /// Each line holds module, description, type, name, "=", value, unit and two empty fields,
    /// separated by tabs.
    /// </summary>
    const string Ini = VR3ConfigHandlerTests.Header +
        "(_ini_computer)\tSerial port\t(int)\tcom_port\t=\t1\t(none)\t()\t()\n" +
        "(_ini_ad)\tSample rate\t(float)\tad_rate\t=\t512\t(Hz)\t()\t()\n" +
        "(_ini_ad)\tGain\t(float)\tad_gain\t=\t1.5\t(V/V)\t()\t()\n" +
        "(_ini_mechanical)\tPiston area\t(float)\tpiston_area\t=\t100.0\t(cm2)\t()\t()\n" +
        "(_ini_asl5000)\tMax volume\t(float)\tmax_volume\t=\t3000\t(ml)\t()\t()\n";

    [Fact]
    public void ReadsAndWritesLungIni()
    {
        using var dir = new TempDir();
        dir.Write("lung.ini", Ini);
        var handler = new INIConfigHandler(dir.Path);
        handler.MakeFromFile();
        // The lines are listed in module order, then variable order. The description and empty
        // fields do not appear, and values keep their text, as in "100.0".
        Assert.Equal(new[] { "(_ini_ad) ad_gain (float) 1.5 (V/V)", "(_ini_ad) ad_rate (float) 512 (Hz)", "(_ini_asl5000) max_volume (float) 3000 (ml)",
            "(_ini_computer) com_port (int) 1 (none)", "(_ini_mechanical) piston_area (float) 100.0 (cm2)" }, VR3ConfigHandlerTests.Flatten(handler));

        handler.Modules["(_ini_ad)"].Variables["ad_rate"].Value = "1024";
        // Writes the edited value back to lung.ini in the folder.
        handler.WriteFull();

        var reread = new INIConfigHandler(dir.Path);
        // A second handler reads the written file by its explicit path, so the comparison sees
        // only what reached the disk.
        reread.MakeFromFile(Path.Combine(dir.Path, "lung.ini"));
        Assert.Equal(VR3ConfigHandlerTests.Flatten(handler), VR3ConfigHandlerTests.Flatten(reread));
        Assert.Equal("1024", reread.Modules["(_ini_ad)"].Variables["ad_rate"].Value);
    }

    [Fact]
    public void IdentFileIsReadWrittenAndDeleted()
    {
        using var dir = new TempDir();
        string identFile = Path.Combine(dir.Path, "ASLident.txt");
        Assert.Null(new INIConfigHandler(dir.Path).Ident);            // no file
        dir.Write("ASLident.txt", "SN: 5123");
        Assert.Equal("5123", new INIConfigHandler(dir.Path).Ident);  // characters 4 to 7
        dir.Write("ASLident.txt", "SN: 51");
        Assert.Null(new INIConfigHandler(dir.Path).Ident);            // too short

        // Setting Ident writes the file, which a fresh handler then reads back.
        var handler = new INIConfigHandler(dir.Path) { Ident = "4321" };
        Assert.Equal("4321", new INIConfigHandler(dir.Path).Ident);   // the written file reads back
        // Setting it to null deletes the file.
        handler.Ident = null;
        Assert.False(File.Exists(identFile));
    }
}

public class ConfigHandlerTests
{
    [Fact]
    public void SerializableFormRoundTripsThroughXml()
    {
        using var dir = new TempDir();
        var handler = new VR3ConfigHandler();
        handler.MakeFromFile(dir.Write("a.vr3", VR3ConfigHandlerTests.Vr3()));
        // The module list is serialized under a VR3Variables root, then deserialized into a new
        // handler.
        var serializer = new XmlSerializer(typeof(List<ConfigHandler.SerializableModule>), new XmlRootAttribute("VR3Variables"));
        var xml = new StringWriter();
        serializer.Serialize(xml, handler.MakeSerializable());

        var copy = new VR3ConfigHandler();
        copy.MakeFromSerializable((List<ConfigHandler.SerializableModule>)serializer.Deserialize(new StringReader(xml.ToString())));

        Assert.Equal(VR3ConfigHandlerTests.Flatten(handler), VR3ConfigHandlerTests.Flatten(copy));
        // After the round trip, every variable's Module and Variable fields match the dictionary
        // keys it is stored under.
        Assert.All(copy.Modules, m => Assert.All(m.Value.Variables, v => Assert.Equal((m.Key, v.Key), (v.Value.Module, v.Value.Variable))));
    }
}
