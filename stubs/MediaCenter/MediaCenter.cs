// Stand-in for Windows Media Center's API assembly, which is part of the host program and is served
// by no registry. It holds only the types and members that ETcut and the stand-in shell call. It
// renders nothing: a page is the objects its markup declares, and playing a recording reads its
// length from the file's ASF header and decodes no video.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        public static AddInHost Current { get; } = new AddInHost();
        public MediaCenterEnvironment MediaCenterEnvironment { get; } = new MediaCenterEnvironment();
    }
}

namespace Microsoft.MediaCenter
{
    public enum MediaType { Video }

    [Flags]
    public enum DialogButtons { Ok = 1 }

    public class MediaCenterEnvironment
    {
        public MediaExperience MediaExperience { get; private set; }

        public bool PlayMedia(MediaType mediaType, object media, bool addToQueue)
        {
            MediaExperience = new MediaExperience(((string)media).Substring("file://".Length));
            return true;
        }

        /// <summary>
        /// Media Center shows this dialog on screen, but this stub writes one console line in the
        /// form "dialog caption: text" and ignores buttons, timeout and modality.
        /// </summary>
        public void Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            Console.WriteLine("dialog " + caption + ": " + text);
        }
    }

    public class MediaExperience
    {
        static readonly Guid HeaderObject = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        static readonly Guid FilePropertiesObject = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");

        public MediaTransport Transport { get; } = new MediaTransport();
        public IDictionary<string, object> MediaMetadata { get; } = new Dictionary<string, object>();

        internal MediaExperience(string file)
        {
            MediaMetadata["Duration"] = ReadDuration(file).ToString();
        }

        // A .dvr-ms recording is an ASF file: its length is the File Properties Object's Play
        // Duration (100-ns units) less its Preroll (milliseconds).
        static TimeSpan ReadDuration(string file)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                if (new Guid(reader.ReadBytes(16)) != HeaderObject)
                    throw new InvalidDataException(file + " is not an ASF file");
                long headerSize = reader.ReadInt64();
                // Each child object starts with its GUID and then its 64-bit size.
                for (long start = 30; start < headerSize; start += reader.ReadInt64())
                {
                    reader.BaseStream.Position = start;
                    if (new Guid(reader.ReadBytes(16)) != FilePropertiesObject)
                        continue;
                    reader.BaseStream.Position = start + 64;
                    long playDuration = reader.ReadInt64();
                    reader.BaseStream.Position = start + 80;
                    return new TimeSpan(playDuration - reader.ReadInt64() * TimeSpan.TicksPerMillisecond);
                }
                throw new InvalidDataException(file + " has no File Properties Object");
            }
        }
    }

    public class MediaTransport
    {
        /// <summary>
        /// In this stub, Position is only what was last assigned. It does not advance with
        /// playback, unlike the real transport.
        /// </summary>
        public TimeSpan Position { get; set; }
        public float PlayRate { get; set; } = 1.0f;
    }
}

namespace Microsoft.MediaCenter.Pvr
{
    // ETcut names this namespace and uses nothing from it.
    internal class Namespace { }
}

namespace Microsoft.MediaCenter.UI
{
    public interface IModelItemOwner { }

    public class ModelItem : IModelItemOwner, INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string Description { get; set; }

        protected void FirePropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class Command : ModelItem
    {
        public void Invoke()
        {
            OnInvoked();
        }

        protected virtual void OnInvoked() { }
    }

    public class Choice : ModelItem
    {
        int chosenIndex;

        public Choice(IModelItemOwner owner, string description, IList options)
        {
            Description = description;
            Options = options;
        }

        public IList Options { get; }
        public object Chosen => chosenIndex >= 0 && chosenIndex < Options.Count ? Options[chosenIndex] : null;

        public int ChosenIndex
        {
            get { return chosenIndex; }
            set
            {
                if (chosenIndex == value)
                    return;
                chosenIndex = value;
                OnChosenChanged();
                FirePropertyChanged("ChosenIndex");
            }
        }

        protected virtual void OnChosenChanged() { }
    }

    public class ArrayListDataSet : ArrayList, IDisposable
    {
        public ArrayListDataSet(IModelItemOwner owner) { }

        public void Dispose()
        {
            Clear();
        }
    }

    // A shown page: its URI and the objects its markup's Locals declared, by Name.
    public class Page
    {
        public string Uri;
        public Dictionary<string, object> Locals = new Dictionary<string, object>();
    }

    public class HistoryOrientedPageSession
    {
        static readonly XNamespace Mcml = "http://schemas.microsoft.com/2006/mcml";
        readonly Stack<Page> history = new Stack<Page>();

        public static HistoryOrientedPageSession Current { get; private set; }
        public Page CurrentPage => history.Count == 0 ? null : history.Peek();

        public HistoryOrientedPageSession()
        {
            Current = this;
        }

        // uri is resx://Assembly/ResourceBaseName/ResourceName#UIName.
        public void GoToPage(string uri)
        {
            Match resx = Regex.Match(uri, "^resx://([^/]+)/([^/]+)/([^#]+)#(.+)$");
            if (!resx.Success)
                throw new ArgumentException("not a resx:// page: " + uri);
            var markup = (byte[])new ResourceManager(resx.Groups[2].Value, Assembly.Load(resx.Groups[1].Value)).GetObject(resx.Groups[3].Value);
            XElement ui = XDocument.Load(new MemoryStream(markup)).Root.Elements(Mcml + "UI")
                .First(e => (string)e.Attribute("Name") == resx.Groups[4].Value);
            var page = new Page { Uri = uri };
            foreach (XElement local in ui.Elements(Mcml + "Locals").Elements())
            {
                Match type = Regex.Match(local.Name.NamespaceName, "^assembly://([^/]+)/(.+)$");
                if (type.Success)
                    page.Locals[(string)local.Attribute("Name")] = Activator.CreateInstance(Assembly.Load(type.Groups[1].Value)
                        .GetType(type.Groups[2].Value + "." + local.Name.LocalName, true));
            }
            history.Push(page);
        }

        public void BackPage()
        {
            if (history.Count < 2)
                return;
            foreach (IDisposable local in history.Pop().Locals.Values.OfType<IDisposable>())
                local.Dispose();
        }
    }
}
