using System.Text;
using TerminalManager.Controls.ClipboardFiles;
using ZaltaRix.Rdp;

namespace TerminalManager.Tests.Controls;

public class RemoteClipboardFilesTests
{
    private static RenlaNiaFileEntry Entry(string name, bool dir = false, ulong size = 0) =>
        new() { Name = name, Attributes = dir ? 0x10u : 0x80u, Size = size, WriteTime = 7 };

    [Fact]
    public void RemoteListKeepsOrderAndRefusesNamesThatLeaveTheFolder()
    {
        var nodes = RemoteFileList.Validate([Entry("Folder", dir: true), Entry(@"Folder\a.txt", size: 5)]);
        Assert.Equal([new RemoteFileNode(0, "Folder", true, 0, 7), new RemoteFileNode(1, @"Folder\a.txt", false, 5, 7)], nodes);

        foreach (var bad in new[] { @"\etc\passwd", "/etc/passwd", @"C:\x", @"a\..\..\x", "../x", "", "a\0", new string('n', 260) })
            Assert.Throws<InvalidDataException>(() => RemoteFileList.Validate([Entry("ok"), Entry(bad)]));
        // 259 characters still fit a FILEDESCRIPTORW name with its terminator.
        Assert.Single(RemoteFileList.Validate([Entry(new string('n', 259))]));
    }

    [Fact]
    public void NativeEntryNamesRoundTripAndAnUnterminatedNameIsMarked()
    {
        var native = Entry("Папка/файл.txt", size: 9).ToNative();
        Assert.Equal(520, native.NameBytes.Length);
        Assert.Equal("Папка/файл.txt", RenlaNiaFileEntry.From(native).Name);

        var full = new RenlaNiaFileEntryNative { NameBytes = Encoding.UTF8.GetBytes(new string('x', 520)) };
        var marked = RenlaNiaFileEntry.From(full).Name;
        Assert.EndsWith("\0", marked);
        // Such a name never passes validation.
        Assert.Throws<InvalidDataException>(() => RemoteFileList.Validate([new RenlaNiaFileEntry { Name = marked }]));
        Assert.Throws<ArgumentException>(() => Entry(new string('x', 520)).ToNative());
    }

    [Fact]
    public void LocalSelectionIsListedBelowItsParentAndOpenedAgainByIdentity()
    {
        var root = Directory.CreateTempSubdirectory("tm-clip-");
        try
        {
            var dir = Directory.CreateDirectory(Path.Combine(root.FullName, "Docs"));
            File.WriteAllText(Path.Combine(dir.FullName, "b.txt"), "bravo");
            Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"));
            File.WriteAllText(Path.Combine(dir.FullName, "sub", "c.txt"), "c");
            File.CreateSymbolicLink(Path.Combine(dir.FullName, "link.txt"), "/etc/hostname");

            var entries = LocalFileEnumerator.Enumerate([dir.FullName + Path.DirectorySeparatorChar]);
            Assert.Equal(["Docs", @"Docs\b.txt", @"Docs\sub", @"Docs\sub\c.txt"], entries.Select(e => e.Name));
            Assert.True(entries[0].IsDirectory);
            Assert.Equal(5UL, entries[1].Size);
            var ids = LocalFileEnumerator.IdentitiesOf(entries);
            Assert.NotNull(ids);
            Assert.All(ids!, id => Assert.NotNull(id));

            // The file as listed opens; the same name swapped for another file is refused.
            var target = new LocalTarget(dir.FullName, ["b.txt"], [ids![0], ids[1]]);
            using (var h = LocalFileOpen.OpenListed(target))
                Assert.Equal("bravo", new StreamReader(new FileStream(h, FileAccess.Read)).ReadToEnd());
            File.Move(Path.Combine(dir.FullName, "b.txt"), Path.Combine(dir.FullName, "old.txt"));
            File.WriteAllText(Path.Combine(dir.FullName, "b.txt"), "other");
            Assert.Throws<IOException>(() => LocalFileOpen.OpenListed(target));

            Assert.Throws<InvalidDataException>(() => LocalFileEnumerator.Enumerate([dir.FullName], maxEntries: 3));
            Assert.Empty(LocalFileEnumerator.Enumerate([Path.Combine(root.FullName, "gone")]));
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }
}
