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

    /// <summary>
    /// This runs once per test instance, so every test writes into a new uniquely named folder,
    /// which Dispose deletes with all of its contents.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public CutTests()
    {
        // A folder stored by one test would otherwise be read back at the next Launch, so the
        // settings are cleared both here and in Dispose.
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
        // The store is the one identified by the add-in assembly's Url evidence, so it is the same
        // store that Class1 writes.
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
        // Throws if the current page declares no local of that name or if it has another type.
        // That is why helpers return to CutUI before its models are looked up.
        return (T)Class1.s_session.CurrentPage.Locals[name];
    }

    static void Invoke(string name)
    {
        Local<Command>(name).Invoke();
    }

    // A recording of 12.3456789 seconds: an ASF Header Object holding only a File Properties Object
    // with its Play Duration (100-ns units) and Preroll (milliseconds).
    string Record(string name)
    {
        var header = new byte[134];
        new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray().CopyTo(header, 0);
        BitConverter.GetBytes(134L).CopyTo(header, 16);
        new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365").ToByteArray().CopyTo(header, 30);
        BitConverter.GetBytes(104L).CopyTo(header, 46);
        BitConverter.GetBytes(153456789L).CopyTo(header, 94);
        BitConverter.GetBytes(3000L).CopyTo(header, 110);
        string file = Path.Combine(folder, name);
        File.WriteAllBytes(file, header);
        return file;
    }

    // Starts the add-in on folder, then plays its recording show.dvr-ms.
    void Play()
    {
        Record("show.dvr-ms");
        Launch();
        SetFolder("SetSource");
        // Single also checks that the source folder lists exactly one recording. Its command is
        // the one that starts playback.
        Local<FileList>("FileList").Files.Cast<Command>().Single().Invoke();
    }

    static void Seek(double seconds)
    {
        AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.Position = TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// A segment's bounds are whatever Position holds when each command is invoked, so the order
    /// seek, start, seek, end matters.
    /// </summary>
    static void Mark(double start, double end)
    {
        Seek(start);
        Invoke("StartSegment");
        Seek(end);
        Invoke("EndSegment");
    }

    static string Output(Command command)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            command.Invoke();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    static string[] Descriptions(IList list)
    {
        // Throws if any list item is not a ModelItem.
        return list.Cast<ModelItem>().Select(item => item.Description).ToArray();
    }

    // Opens dir (folder unless named) on the Settings page, invokes one of its buttons and goes back.
    void SetFolder(string button, string dir = null)
    {
        Class1.s_session.GoToPage(Settings);
        // Browsing happens in the Settings page's DirList. Back then returns to CutUI, so the
        // caller finds that page's models again.
        Local<DirList>("DirList").ShowChildDir(dir ?? folder);
        Invoke(button);
        Invoke("Back");
    }

    [Fact]
    public void StartUsesTheFirstDriveAtFirstAndTheStoredFoldersLater()
    {
        Launch();
        Assert.Equal(CutUI, Class1.s_session.CurrentPage.Uri);
        // With no stored settings, both folders start at the first logical drive.
        string drive = Directory.GetLogicalDrives()[0];
        Assert.Equal(drive, Local<FileList>("FileList").SourceDirectory);
        Assert.Equal(drive, Local<ClipList>("ClipList").OutputDirectory);

        File.WriteAllText(Path.Combine(folder, "show.dvr-ms"), "");
        SetFolder("SetSource");
        SetFolder("SetDest");
        Launch();
        // Stored folders come back with a trailing separator. The listing shows only the .dvr-ms
        // file, leaving out notes.txt and sub.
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
        // Inside a folder, the options are an up entry followed by the full paths of its
        // subfolders. Plain files such as notes.txt are not listed.
        Assert.Equal(new[] { @"..\", sub }, dirs.DirectoryList.Options.Cast<string>());
        ((Choice)dirs.DirectoryList).ChosenIndex = 1;
        Assert.Equal(sub, dirs.CurrentDirectory);
        ((Choice)dirs.DirectoryList).ChosenIndex = 0;
        // Choosing the up entry leaves CurrentDirectory unchanged. Only ShowChildDir with it moves
        // up a level.
        Assert.Equal(sub, dirs.CurrentDirectory);

        // Going up from a chosen child leaves the folder it was in highlighted in that folder's parent.
        dirs.ShowChildDir(@"..\");
        Assert.Equal(Path.GetDirectoryName(folder), dirs.CurrentDirectory);
        Assert.Equal(folder, ((Choice)dirs.DirectoryList).Chosen);

        // Climbs until the options no longer offer an up entry, which should be the drive list.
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
        // The public field path holds the same value as SourceDirectory, separator included.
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
        // Going back reuses the earlier page object rather than rebuilding it, so its models are
        // the same instances.
        Assert.Same(files, Local<FileList>("FileList"));
    }

    [Fact]
    public void PlayMarksTheWholeRecording()
    {
        Play();
        ClipList clips = Local<ClipList>("ClipList");
        Assert.Equal("show.dvr-ms", Local<FileList>("FileList").CurrentFile);
        // Playing sets the segment to run from zero to the recording's length, which is read from
        // the header written by Record.
        Assert.Equal("00:00:00", clips.SegmentStart);
        Assert.Equal("00:00:12.3450000", clips.SegmentEnd);
    }

    [Fact]
    public void PlayingARecordingThatIsGoneShowsADialog()
    {
        string file = Record("show.dvr-ms");
        Launch();
        SetFolder("SetSource");
        File.Delete(file);
        Assert.Equal("dialog File Doesn't Exist: file://" + file, Output((Command)Local<FileList>("FileList").Files[0]).Trim());
        Assert.Null(Local<FileList>("FileList").CurrentFile);
    }

    [Fact]
    public void SegmentStartAndEndMarkThePlayingPosition()
    {
        Launch();
        Invoke("StartSegment");
        Assert.Equal("00:00:00", Local<ClipList>("ClipList").SegmentStart);

        Play();
        Mark(2.5, 6);
        Assert.Equal("00:00:06", Local<ClipList>("ClipList").Position);
        Assert.Equal("00:00:02.5000000", Local<ClipList>("ClipList").SegmentStart);
        Assert.Equal("00:00:06", Local<ClipList>("ClipList").SegmentEnd);
    }

    [Fact]
    public void AddSegmentKeepsSegmentsOfTwoSecondsOrMore()
    {
        Play();
        ClipList clips = Local<ClipList>("ClipList");
        // 2.5 to 4 is 1.5 s and is refused. 6 to 3 ends before it starts and is also refused. A
        // refused add leaves the marks as they were, which is why SegmentEnd still shows 3.
        Mark(2.5, 4);
        Invoke("AddSegment");
        Mark(6, 3);
        Invoke("AddSegment");
        Assert.Empty(clips.Clips);
        Assert.Equal("00:00:03", clips.SegmentEnd);

        // Exactly 2 s is accepted. The clip is described as name, start and end, separated by
        // tabs, and the marks then reset to zero.
        Mark(3, 5);
        Invoke("AddSegment");
        Assert.Equal(new[] { "show.dvr-ms\t00:00:03\t00:00:05" }, Descriptions(clips.Clips));
        Assert.Equal("00:00:00", clips.SegmentStart);
        Assert.Equal("00:00:00", clips.SegmentEnd);
    }

    [Fact]
    public void DelSelectedSegmentRemovesTheSelectedClip()
    {
        Play();
        ClipList clips = Local<ClipList>("ClipList");
        Mark(0, 2);
        Invoke("AddSegment");
        Mark(3, 5);
        Invoke("AddSegment");
        ((Command)clips.Clips[0]).Invoke();
        Invoke("DelSelSegment");
        Assert.Equal(new[] { "show.dvr-ms\t00:00:03\t00:00:05" }, Descriptions(clips.Clips));
    }

    [Fact]
    public void DelAllSegmentsEmptiesTheClips()
    {
        Play();
        Mark(0, 2);
        Invoke("AddSegment");
        Mark(3, 5);
        Invoke("AddSegment");
        Invoke("DelAllSegment");
        Assert.Empty(Local<ClipList>("ClipList").Clips);
    }

    [Fact]
    public void CombinedSegmentsWritesTheClipsIntoANewRecording()
    {
        Play();
        SetFolder("SetDest");
        Mark(1, 3.5);
        Invoke("AddSegment");
        Mark(5, 9);
        Invoke("AddSegment");
        // The source is moved to sub before combining, so the expected lines show that clips keep
        // the recording path they were marked from.
        SetFolder("SetSource", Path.Combine(folder, "sub"));
        string dialog = Output(Local<Command>("CombineSegments"));

        string combined = Directory.GetFiles(folder, "*.dvr-ms").Single(file => !file.EndsWith("show.dvr-ms"));
        Assert.Equal("dialog Combine Complete: " + combined, dialog.Trim());
        string show = Path.Combine(folder, "show.dvr-ms");
        // Each line is the source path followed by start and end in ticks, 10,000,000 per second:
        // 1 s is 10000000 and 3.5 s is 35000000.
        Assert.Equal(new[] { show + "\t10000000\t35000000", show + "\t50000000\t90000000" }, File.ReadAllLines(combined));
        Assert.Empty(Local<ClipList>("ClipList").Clips);
    }

    [Fact]
    public void CombinedSegmentsShowsWriteFailedWhenNoFileCameOut()
    {
        Play();
        // The output folder does not exist, so no combined file can be written. The clip is
        // expected to stay in the list afterwards.
        Local<ClipList>("ClipList").OutputDirectory = Path.Combine(folder, "gone");
        Mark(1, 3.5);
        Invoke("AddSegment");
        Assert.StartsWith("dialog Write Failed: " + Path.Combine(folder, "gone"), Output(Local<Command>("CombineSegments")));
        Assert.Single(Local<ClipList>("ClipList").Clips);
    }
}
