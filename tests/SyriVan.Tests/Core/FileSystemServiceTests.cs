using SyriVan.Core.Services;

namespace SyriVan.Tests.Core;

public class FileSystemServiceTests
{
    [Fact]
    public void AccessLevelThatCannotBeWrittenToTheStateFileIsRefusedAndNotTaken()
    {
        var state = Path.Combine(Directory.CreateTempSubdirectory("syrivan-fs-").FullName, "fs-access");
        File.WriteAllText(state, "Full");
        var fs = new FileSystemService(_ => { }, state);

        // Another process holds the state file, so the new level cannot be written to it.
        using (new FileStream(state, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => fs.Access = FileSystemService.AccessLevel.ReadOnly);
        Assert.Equal(FileSystemService.AccessLevel.Full, fs.Access);
    }
}
