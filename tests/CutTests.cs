using System;
using System.Collections;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Policy;
using ETcut;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Xunit;

// The add-in keeps its models in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CutTests : IDisposable
{
    const string CutUI = "resx://ETcut/ETcut.Resources/Default#CutUI";
    const string Settings = "resx://ETcut/ETcut.Resources/Settings#Settings";
    static readonly string Separator = Path.DirectorySeparatorChar.ToString();

    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public CutTests()
    {
        DeleteSettings();
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
    }

    public void Dispose()
    {
        DeleteSettings();
        Directory.Delete(folder, true);
    }

    // The add-in's settings live in the isolated storage of its own assembly.
    static void DeleteSettings()
    {
        IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly | IsolatedStorageScope.Roaming,
            null, null, typeof(Class1).Assembly.Evidence, typeof(Url));
        foreach (string name in store.GetFileNames("*"))
            store.DeleteFile(name);
    }

    static void Launch()
    {
        var addIn = new Class1();
        addIn.Initialize(null, null);
        addIn.Launch(AddInHost.Current);
    }

    static T Local<T>(string name)
    {
        return (T)Class1.s_session.CurrentPage.Locals[name];
    }

    static void Invoke(string name)
    {
        Local<Command>(name).Invoke();
    }

    static string[] Descriptions(IList list)
    {
        return list.Cast<ModelItem>().Select(item => item.Description).ToArray();
    }

    // Opens folder on the Settings page, invokes one of its buttons and goes back.
    void SetFolder(string button)
    {
        Class1.s_session.GoToPage(Settings);
        Local<DirList>("DirList").ShowChildDir(folder);
        Invoke(button);
        Invoke("Back");
    }

    [Fact]
    public void StartUsesTheFirstDriveAtFirstAndTheStoredFoldersLater()
    {
        Launch();
        Assert.Equal(CutUI, Class1.s_session.CurrentPage.Uri);
        string drive = Directory.GetLogicalDrives()[0];
        Assert.Equal(drive, Local<FileList>("FileList").SourceDirectory);
        Assert.Equal(drive, Local<ClipList>("ClipList").OutputDirectory);

        File.WriteAllText(Path.Combine(folder, "show.dvr-ms"), "");
        SetFolder("SetSource");
        SetFolder("SetDest");
        Launch();
        Assert.Equal(folder + Separator, Local<FileList>("FileList").SourceDirectory);
        Assert.Equal(folder + Separator, Local<ClipList>("ClipList").OutputDirectory);
        Assert.Equal(new[] { "show.dvr-ms" }, Descriptions(Local<FileList>("FileList").Files));
    }

    [Fact]
    public void BrowseOpensChoosesAndGoesUpToTheDrives()
    {
        Launch();
        Class1.s_session.GoToPage(Settings);
        DirList dirs = Local<DirList>("DirList");
        Assert.Equal(Directory.GetLogicalDrives(), dirs.DirectoryList.Options.Cast<string>());

        dirs.ShowChildDir(folder);
        string sub = Path.Combine(folder, "sub");
        Assert.Equal(new[] { @"..\", sub }, dirs.DirectoryList.Options.Cast<string>());
        ((Choice)dirs.DirectoryList).ChosenIndex = 1;
        Assert.Equal(sub, dirs.CurrentDirectory);
        ((Choice)dirs.DirectoryList).ChosenIndex = 0;
        Assert.Equal(sub, dirs.CurrentDirectory);

        // Going up from a chosen child leaves the folder it was in highlighted in that folder's parent.
        dirs.ShowChildDir(@"..\");
        Assert.Equal(Path.GetDirectoryName(folder), dirs.CurrentDirectory);
        Assert.Equal(folder, ((Choice)dirs.DirectoryList).Chosen);

        while (dirs.DirectoryList.Options.Contains(@"..\"))
            dirs.ShowChildDir(@"..\");
        Assert.Equal(Directory.GetLogicalDrives(), dirs.DirectoryList.Options.Cast<string>());
    }

    [Fact]
    public void SetAsSourceStoresTheFolderAndReadsItsRecordings()
    {
        Launch();
        File.WriteAllText(Path.Combine(folder, "show.dvr-ms"), "");
        SetFolder("SetSource");
        Assert.Equal(new[] { "show.dvr-ms" }, Descriptions(Local<FileList>("FileList").Files));
        Assert.Equal(folder + Separator, Local<FileList>("FileList").path);
    }

    [Fact]
    public void SetAsDestSetsTheOutputFolder()
    {
        Launch();
        SetFolder("SetDest");
        Assert.Equal(folder + Separator, Local<ClipList>("ClipList").destination);
    }

    [Fact]
    public void BackReturnsToThePageBeforeWithItsModels()
    {
        Launch();
        FileList files = Local<FileList>("FileList");
        Class1.s_session.GoToPage(Settings);
        Invoke("Back");
        Assert.Equal(CutUI, Class1.s_session.CurrentPage.Uri);
        Assert.Same(files, Local<FileList>("FileList"));
    }
}
