/*
 * A Windows Media Center add-in for marking time ranges in .dvr-ms recordings and joining them
 * into one new recording. Launch opens the markup page, whose commands act on three model objects
 * (FileList, ClipList, DirList); each constructor publishes its instance through the static fields
 * of ET. The command classes read those fields directly, so the models must be constructed before
 * any command runs. Data flows from DirList (folder browsing) through FileList (choosing and
 * playing a recording), then ClipList (collecting segments), to CombineSegments, which writes the
 * output through the stream-buffer recording COM component. Source and output folders persist in
 * isolated storage through Config.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using System.IO.IsolatedStorage;

using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using Microsoft.MediaCenter.Hosting;

using Microsoft.MediaCenter;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter.Pvr;

namespace ETcut
{
/// <summary>
/// COM interface bound by IID; as with any IUnknown-based ComImport interface, its method order
/// must match the native vtable. PreserveSig makes calls return the raw HRESULT instead of
/// throwing, and CombineSegments treats a negative value from Initialize or AppendEx as failure.
/// </summary>
[ComImport, Guid("9E259A9B-8815-42ae-B09F-221970B154FD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStreamBufferRecComp
{
[MethodImpl(MethodImplOptions.PreserveSig)] 
int Initialize([In, MarshalAs(UnmanagedType.LPWStr)] string pszTargetFilename, [In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecProfileRef);
[MethodImpl(MethodImplOptions.PreserveSig)] 
void Append([In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecording);
[MethodImpl(MethodImplOptions.PreserveSig)] 
int AppendEx([In, MarshalAs(UnmanagedType.LPWStr)] string pszSBRecording, [In] Int64 rtStart, [In] Int64 rtStop);
[MethodImpl(MethodImplOptions.PreserveSig)] 
uint GetCurrentLength(out int pcSeconds);
[MethodImpl(MethodImplOptions.PreserveSig)] 
void Close();
[MethodImpl(MethodImplOptions.PreserveSig)] 
void Cancel();
}

/// <summary>
/// Each field holds the model instance constructed most recently, because every model constructor
/// assigns itself here.
/// </summary>
internal class ET
{ 
    public static DirList DirList;
    public static FileList FileList;
    public static ClipList ClipList;
}
// All settings have to be retrieved and stored in isolated storage using the following methods.
class Config
{
    /// <summary>
    /// Names are lowercased, so lookups ignore case. Returns the first line of the matching file in
    /// the user, assembly and roaming store, or null if there is no such file. An empty file also
    /// gives null.
    /// </summary>
    public static string GetSetting(string name)
    {
       name=name.ToLower();
       IsolatedStorageFile fileAccess = IsolatedStorageFile.GetStore(IsolatedStorageScope.User|
			  IsolatedStorageScope.Assembly|IsolatedStorageScope.Roaming,null,null);
       // GetFileNames treats the name as a search pattern, so the exact comparison keeps only a
       // file whose name matches exactly.
       foreach (string filename in fileAccess.GetFileNames(name))
           if (filename == name)
           {
               StreamReader reader = new StreamReader(new IsolatedStorageFileStream(name, FileMode.Open, fileAccess), Encoding.UTF8);
               try{return reader.ReadLine();}
               finally{reader.Close();}
           }
       return null;
    }
    
    /// <summary>
    /// FileMode.Create replaces any earlier value. GetSetting reads back only the first line, so a
    /// value containing a newline comes back cut short.
    /// </summary>
    public static void SetSetting(string name, string value)
    {
       name=name.ToLower();
       IsolatedStorageFile fileAccess = IsolatedStorageFile.GetStore(IsolatedStorageScope.User|
			  IsolatedStorageScope.Assembly|IsolatedStorageScope.Roaming,null,null);
       StreamWriter writer = new StreamWriter(new IsolatedStorageFileStream(name, FileMode.Create, fileAccess), Encoding.UTF8);
       writer.WriteLine(value);
       writer.Close();
    }
}	

public class Class1 : IAddInModule, IAddInEntryPoint
{
    /// <summary>
    /// Kept static so BackButton can reach the session that Launch creates.
    /// </summary>
    public static HistoryOrientedPageSession s_session;
    
    public void Initialize(Dictionary<string, Object> appInfo, Dictionary<string, Object> entryPointInfo)
    {
    }
    
    public void Uninitialize()
    {
    }
    
    public void Launch(AddInHost host)
    {
       s_session = new HistoryOrientedPageSession();
       s_session.GoToPage("resx://ETcut/ETcut.Resources/Default#CutUI");
    }
}

//////////////////////////////////////////////////////////////

public class StartSegmentButton : Command
{
          
    public StartSegmentButton()
    {
          Description = "Segment Start";
          
    }
    
    /// <summary>
    /// Stores the playback position in seconds as text, for example 62.5 for 1:02.5. SegmentStart
    /// parses it back with the same culture. Nothing happens until a file has been played or when
    /// no media experience exists.
    /// </summary>
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
          if (ET.FileList.CurrentFile !=null) 
	  if (AddInHost.Current.MediaCenterEnvironment.MediaExperience != null)
           {ET.ClipList.SegmentStart = AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.Position.TotalSeconds.ToString();
	   }
    }
}

public class EndSegmentButton : Command
{
          
    public EndSegmentButton()
    {
          Description = "Segment End";
          
    }
    
    /// <summary>
    /// Same as StartSegmentButton, but sets the end mark.
    /// </summary>
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
          if (ET.FileList.CurrentFile!=null) 
	  if (AddInHost.Current.MediaCenterEnvironment.MediaExperience != null)
           {ET.ClipList.SegmentEnd = AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.Position.TotalSeconds.ToString();
           }
    }
}

public class AddSegmentButton : Command
{
          
    public AddSegmentButton()
    {
          Description = "Add Segment";
          
    }
    
    /// <summary>
    /// ClipList.AddSegment checks the current file again and also enforces the minimum segment
    /// length.
    /// </summary>
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
          if (ET.FileList.CurrentFile!=null) 
	   {ET.ClipList.AddSegment();
           }
    }
}

public class DelSelSegmentButton : Command
{
          
    public DelSelSegmentButton()
    {
          Description = "Del Selected Segment";
          
    }
    
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
	  {ET.ClipList.DelSelSegment();}
    }
}

public class DelAllSegmentButton : Command
{
          
    public DelAllSegmentButton()
    {
          Description = "Del All Segments";
          
    }
    
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
	  {ET.ClipList.DelAllSegment();}
    }
}

public class CombineSegmentsButton : Command
{
          
    public CombineSegmentsButton()
    {
          Description = "Combined Segments";
          
    }
    
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
	  {ET.ClipList.CombineSegments();}
    }
}

public class SetSourceButton : Command
{
          
    public SetSourceButton()
    {
          Description = "Set as Source";

    }
    
    /// <summary>
    /// Setting SourceDirectory also saves it and reloads the recording list from that folder.
    /// </summary>
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
	  {ET.FileList.SourceDirectory = ET.DirList.CurrentDirectory;}
    }
}

public class SetDestButton : Command
{
          
    public SetDestButton()
    {
          Description = "Set as Dest.";
          
    }
    
    protected override void OnInvoked()
    {
          base.OnInvoked();
	  
	  {ET.ClipList.OutputDirectory = ET.DirList.CurrentDirectory;}
    }
}

public class BackButton : Command
{
          
    public BackButton()
    {
          Description = "Back";
          
    }
    
    protected override void OnInvoked()
    {
          // Relies on Launch having created the session.
          base.OnInvoked();
	  
	  {Class1.s_session.BackPage();}
    }
}

public class FileList: ModelItem
{
private string currentFile;
private ArrayListDataSet _list;
public string	path;

    /// <summary>
    /// A saved path is taken as stored. The fallback is the registry recording path, or the first
    /// logical drive if that value is missing, and it goes through the setter, which appends a
    /// separator and saves it. That setter's GetFiles call does nothing because the list is still
    /// null, so the list is filled here once it exists.
    /// </summary>
    public FileList()
    {
        ET.FileList=this;
        path=Config.GetSetting("Source");
        if (path==null)
            {SourceDirectory=Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Media Center\Service\Recording","RecordPath",Directory.GetLogicalDrives()[0]) as string;}

	
	if (_list == null)
        {
            _list = new ArrayListDataSet(this);
	    GetFiles();
        }
     
    }

    public string SourceDirectory {
          get { 
	       return path;	}
          // Ensures a trailing separator so AddSegment can join path and file name directly.
          set { 
                path=value;
                if (path[path.Length - 1] != Path.DirectorySeparatorChar)
                    path += Path.DirectorySeparatorChar;
               Config.SetSetting("Source",path);
	       GetFiles();
               FirePropertyChanged("SourceDirectory");	        }
    }    
    public IList Files {
          get { return _list; }
    }
    
    /// <summary>
    /// Rebuilds the list with one PlayFileInfo per .dvr-ms file. Any error while listing, such as a
    /// missing folder, is swallowed and leaves the list empty.
    /// </summary>
    void GetFiles()
    {
       if (_list!=null)
	{_list.Clear();
	
	try
	    {	foreach (string f in Directory.GetFiles(path,"*.dvr-ms"))
		{
		PlayFileInfo pi = new PlayFileInfo();		
		pi.Description = f.Substring(f.LastIndexOf(Path.DirectorySeparatorChar)+1);
		pi.FileLocation = @"file://" + f;
		_list.Add(pi);
		}	     
	    }
	catch{}
	}
    }

    /// <summary>
    /// Stays null until a recording is played, and the segment commands check for that.
    /// </summary>
    public string CurrentFile {
          get { return currentFile; }
          set { 
	       // Only the file name is kept; AddSegment puts the source directory back in front of it.
	       currentFile=value.Substring(value.LastIndexOf(Path.DirectorySeparatorChar)+1);
	  }
    }

protected override void Dispose(bool disposing)
{
        base.Dispose(disposing);
        
        if (disposing)
        {
            if (_list != null)
            {
                _list.Dispose();
                _list = null;
            }
        }
}
}

public class PlayFileInfo: Command
{

public string	FileLocation;

protected override void OnInvoked() 
{
	base.OnInvoked();

        if (File.Exists(FileLocation.Substring(7)))
        {
	ET.FileList.CurrentFile=FileLocation;
	
        AddInHost.Current.MediaCenterEnvironment.PlayMedia(MediaType.Video,FileLocation,false); 
        
	ET.ClipList.SegmentStart = "0";
        // The duration text, such as "01:02:03.4567890", becomes "01:02:03:4567890" and splits
        // into four parts. The first three digits of the fraction become milliseconds, so this
        // example gives 1 h 2 min 3 s 456 ms, or 3723.456 seconds. The whole recording is
        // preselected as one segment.
        string[] durationParts=AddInHost.Current.MediaCenterEnvironment.MediaExperience.MediaMetadata["Duration"].ToString().Replace('.',':').Split(":".ToCharArray());
        ET.ClipList.SegmentEnd = new TimeSpan(0 /*Day*/,
                                	int.Parse(durationParts[0])/*Hour*/,
                                	int.Parse(durationParts[1])/*Minute*/,
                                	int.Parse(durationParts[2])/*Second*/,
                                	int.Parse(durationParts[3].Substring(0,3))/*Millisecond*/
                                	).TotalSeconds.ToString();
        }
        else 
        {AddInHost.Current.MediaCenterEnvironment.Dialog(FileLocation,
                                        "File Doesn't Exist",DialogButtons.Ok,0,true);
         }
 
        
}
}

public class ClipList: ModelItem
{
public string	destination;
/// <summary>
/// Identifies the clip DelSelSegment removes. Guid.Empty matches no segment.
/// </summary>
public Guid	SelectedClip=Guid.Empty;

private ArrayListDataSet _list;

/// <summary>
/// AddSegment rejects any range shorter than two seconds.
/// </summary>
private TimeSpan minSegmentLength = new TimeSpan(0,0,2);

private TimeSpan SegStart = TimeSpan.Zero;
private TimeSpan SegEnd = TimeSpan.Zero;



    public ClipList()
    {
     ET.ClipList=this;
     // Mirrors the FileList constructor. The fallback is the "My Video" shell folder from the
     // registry, or the first logical drive.
     destination=Config.GetSetting("Output");
     if (destination==null)
        {OutputDirectory=Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders","My Video",Directory.GetLogicalDrives()[0]) as string;}
     	
     if (_list == null)
	 { _list = new ArrayListDataSet(this); }
    }

    public string OutputDirectory {
          get { return destination;	}
          set { destination=value;
        	if (destination[destination.Length - 1] != Path.DirectorySeparatorChar)
                     destination += Path.DirectorySeparatorChar;
               Config.SetSetting("Output",destination);
                FirePropertyChanged("OutputDirectory");	        }
    }
    
    /// <summary>
    /// Gives a zero time string when nothing is playing.
    /// </summary>
    public string Position {
    get 
    {
     if (AddInHost.Current.MediaCenterEnvironment.MediaExperience != null)
         return AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.Position.ToString();
     else
         return "00:00:00.000000";
    }
    }
    
    /// <summary>
    /// The setter takes seconds as culture-formatted text, so "62.5" becomes 625,000,000 ticks. The
    /// getter returns TimeSpan text such as "00:01:02.5000000", which is not the format the setter
    /// accepts.
    /// </summary>
    public string SegmentStart {
    get { return SegStart.ToString(); }
    set { SegStart=new TimeSpan((long)(double.Parse(value)*TimeSpan.TicksPerSecond));
    FirePropertyChanged("SegmentStart");}
    }
    
    public string SegmentEnd {
    get { return SegEnd.ToString(); 
        }
    set { SegEnd=new TimeSpan((long)(double.Parse(value)*TimeSpan.TicksPerSecond));
    FirePropertyChanged("SegmentEnd");}
    }
    
    public IList Clips {
          get { return _list; }
    }

    /// <summary>
    /// The file path joins the current source folder with CurrentFile. The new segment becomes the
    /// selected clip, and both marks reset to zero, so adding again needs fresh marks to pass the
    /// two-second check.
    /// </summary>
    public void AddSegment()
    {
    if ((ET.FileList.CurrentFile!=null) && (SegEnd.Subtract(SegStart)>=minSegmentLength))
     {SegmentInfo si = new SegmentInfo();
      si.SegmentId = Guid.NewGuid();
      si.FileName = ET.FileList.path + ET.FileList.CurrentFile;
      si.SegmentStart = SegStart;
      si.SegmentEnd = SegEnd;
      si.Description = ET.FileList.CurrentFile+'\t'+si.SegmentStart+'\t'+si.SegmentEnd;
      _list.Add(si);
      SelectedClip = si.SegmentId;
      SegStart = TimeSpan.Zero;
      SegEnd = TimeSpan.Zero;
     }
    }
    
    /// <summary>
    /// Removes only the first segment whose id matches. With no match, the list is unchanged. Every
    /// item is assumed to be a SegmentInfo.
    /// </summary>
    public void DelSelSegment()
    {
     for (int i=0; i<_list.Count;i++)
       if ((_list[i] as SegmentInfo).SegmentId == SelectedClip) 
        {_list.RemoveAt(i);
     	break;
        }
    }
    
    public void DelAllSegment()
    {
     _list.Clear();
    }
    
    /// <summary>
    /// Segments are written in list order into a file in the destination folder, named with a new
    /// GUID. The first segment's recording is passed to Initialize as the profile reference. Start
    /// and stop are passed as TimeSpan ticks, which are 100-nanosecond units. An empty list does
    /// nothing.
    /// </summary>
    public void CombineSegments()
     {if (_list.Count!=0)
      {
     SegmentInfo[] segments = new SegmentInfo[_list.Count];
     _list.CopyTo(segments,0);

     AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.PlayRate=1.0f;
     IStreamBufferRecComp component =
      Activator.CreateInstance(
	Type.GetTypeFromCLSID(new Guid("D682C4BA-A90A-42FE-B9E1-03109849C423"))) as IStreamBufferRecComp;
     string outfile = destination+Guid.NewGuid().ToString()+@".dvr-ms";
     int hr = component.Initialize(outfile,segments[0].FileName);
     // The loop stops at the first failing HRESULT, and hr carries that value to the success
     // check.
     for (int i=0;hr>=0 && i<segments.Length;i++)
	hr = component.AppendEx(segments[i].FileName,segments[i].SegmentStart.Ticks,segments[i].SegmentEnd.Ticks);
     // The component is closed and released even when an append failed.
     component.Close();
     Marshal.ReleaseComObject(component);
     // Success needs every call to succeed and the output file to exist after Close; only then is
     // the list emptied.
     if (hr>=0 && File.Exists(outfile))     
     {_list.Clear();
     AddInHost.Current.MediaCenterEnvironment.Dialog(outfile,
                                        "Combine Complete",DialogButtons.Ok,0,true);}
     else
     AddInHost.Current.MediaCenterEnvironment.Dialog(outfile,
                                        "Write Failed",DialogButtons.Ok,0,true);          				
     }
     }

protected override void Dispose(bool disposing)
{
        base.Dispose(disposing);
        
        if (disposing)
        {
            if (_list != null)
            {
                _list.Dispose();
                _list = null;
            }
        }
}

}

/// <summary>
/// Invoking a segment in the list selects it for deletion.
/// </summary>
public class SegmentInfo: Command
{
public Guid	SegmentId;

private string	fileName;
private TimeSpan segStart;
private TimeSpan segEnd;

public string FileName {
    get {return fileName;}
    set {fileName=value;}
}

public TimeSpan SegmentStart {
    get {return segStart;}
    set {segStart=value;}
}

public TimeSpan SegmentEnd {
    get {return segEnd;}
    set {segEnd=value;}
}

protected override void OnInvoked()
{
	base.OnInvoked();
	ET.ClipList.SelectedClip = SegmentId;
}
}

public class DirList: ModelItem
{
    private ArrayListDataSet _list;
    private Directories _choice;
    private string CurrentDir;
    /// <summary>
    /// Parent of the folder being shown. It becomes null once the listing has climbed to a drive
    /// root, which tells the next up-step to show the drive list.
    /// </summary>
    DirectoryInfo ParentDir;
   
    /// <summary>
    /// The list starts as the logical drives, and the first drive becomes the current directory.
    /// </summary>
    public DirList()
    {
       ET.DirList=this;

	if (_list == null)
        {
            _list = new ArrayListDataSet(this);
    	    foreach (string sd in Directory.GetLogicalDrives())
	       _list.Add(sd);
            CurrentDirectory = (_list[0] as string);
    
    	    _choice = new Directories(this, "Directory List", _list);

        }        
        
    }
    
    public string CurrentDirectory
    {
    get {return CurrentDir;}
    set    {CurrentDir=value;
            FirePropertyChanged("CurrentDirectory");}
    }
    
    public Choice DirectoryList
    {
        get { return _choice; }
    }

    /// <summary>
    /// "..\" climbs one level; any other path lists that folder's subfolders behind a leading "..\"
    /// entry. For example, from C:\Data with child C:\Data\Sub chosen, going up first steps back to
    /// C:\Data, lists the children of C:\, highlights C:\Data, then sets current to C:\ and
    /// ParentDir to null. The next up-step shows the drives and highlights C:\.
    /// </summary>
    public void ShowChildDir(string path)
    {
    if (path=="..\\")
    {
        // If the current directory is a listed child, it moves back to the folder being shown, so
        // the highlight below lands on the folder being left.
        if (_list.IndexOf(CurrentDir) != -1) 
           {CurrentDirectory = Directory.GetParent(CurrentDirectory).FullName;}
        
    
    _list.Clear();

    if (ParentDir==null)
       {
    	foreach (string sd in Directory.GetLogicalDrives())
	       _list.Add(sd);
	_choice.SetSelectedIndex(CurrentDirectory);
               return;
       }

    _list.Add(@"..\");
    
    try	{
    foreach (string sd in Directory.GetDirectories(ParentDir.FullName))
	       _list.Add(sd);
    	}
    catch{}
    finally

       {
        // Must run before CurrentDirectory and ParentDir move up, because it looks up the folder
        // being left.
        _choice.SetSelectedIndex(CurrentDirectory);
        CurrentDirectory=ParentDir.FullName;
	ParentDir=Directory.GetParent(ParentDir.FullName);
        }

	}
    else
	{     
	      // At a drive root, GetParent gives null, so going up from there returns to the drive
	      // list.
	      ParentDir=Directory.GetParent(path);
    	      CurrentDirectory = path;
              _list.Clear();
              
              _list.Add(@"..\");
              
              try	{
              foreach (string sd in Directory.GetDirectories(path))
	             _list.Add(sd);}
    	      catch{}
    	      finally
	            {
		    // Index 0 is the "..\" entry, which OnChosenChanged ignores, so entering a folder
		    // keeps it as current.
		    _choice.SetSelectedIndex(0);
	            }

 	   }


    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        
        if (disposing)
        {
            if (_list != null)
            {
                _list.Dispose();
                _list = null;
            }
        }
    }
}

/// <summary>
/// Keeps its own reference to the list so a selection can be found by path.
/// </summary>
public class Directories: Choice
{
    private IList _list;
    
    public Directories(IModelItemOwner owner, String s, IList list) 
        : base (owner,s,list)
    {
        _list = list;
    }
    
    protected override void OnChosenChanged()
    {
        base.OnChosenChanged();
        // Picking a folder makes it current; picking "..\" leaves navigation to ShowChildDir.
        if ((Chosen as string) != @"..\")
          ET.DirList.CurrentDirectory=Chosen as string;
    }
    
    public void SetSelectedIndex(string path)
    {ChosenIndex=_list.IndexOf(path);}
    
    public void SetSelectedIndex(int index)
    {ChosenIndex=index;}
    
}
}
