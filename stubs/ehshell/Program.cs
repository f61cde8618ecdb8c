// Stand-in for the Media Center shell (ehshell.exe), the host program that loads add-ins. It loads
// the add-in that a registration file names, launches it, and then reads remote-control lines from
// standard input, each acting on the current page. It renders nothing: a page change prints the
// page's URI, and `get` prints a value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;

static class Program
{
    static void Main(string[] args)
    {
        // The add-in's assemblies are looked for beside its registration file.
        string folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        string addin = (string)XDocument.Load(args[0]).Descendants("entrypoint").First().Attribute("addin");
        object entryPoint = Activator.CreateInstance(Type.GetType(addin, true));
        ((IAddInModule)entryPoint).Initialize(new Dictionary<string, object>(), new Dictionary<string, object>());
        ((IAddInEntryPoint)entryPoint).Launch(AddInHost.Current);

        Page shown = null;
        for (string line = ""; line != null; line = Console.ReadLine())
        {
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
            if (HistoryOrientedPageSession.Current.CurrentPage != shown)
            {
                shown = HistoryOrientedPageSession.Current.CurrentPage;
                Console.WriteLine("page " + shown.Uri);
            }
        }
    }

    static void Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3);
        switch (words[0])
        {
            case "":
                break;
            case "invoke":
                ((Command)Resolve(words[1])).Invoke();
                break;
            case "choose":
                ((Choice)Resolve(words[1])).ChosenIndex = int.Parse(words[2]);
                break;
            case "call":
                int dot = words[1].LastIndexOf('.');
                object target = Resolve(words[1].Substring(0, dot));
                target.GetType().GetMethod(words[1].Substring(dot + 1), new[] { typeof(string) })
                    .Invoke(target, new object[] { words.Length > 2 ? words[2] : "" });
                break;
            case "go":
                HistoryOrientedPageSession.Current.GoToPage(words[1]);
                break;
            case "get":
                object value = Resolve(words[1]);
                if (value is IList list && !(value is string))
                    for (int i = 0; i < list.Count; i++)
                        Console.WriteLine(i + " " + ((list[i] as Command)?.Description ?? list[i]));
                else
                    Console.WriteLine(value);
                break;
            case "seek":
                AddInHost.Current.MediaCenterEnvironment.MediaExperience.Transport.Position = TimeSpan.FromSeconds(double.Parse(words[1]));
                break;
            default:
                throw new ArgumentException("unknown line: " + line);
        }
    }

    // A path is a name from the page's Locals followed by members or list indexes, joined by dots.
    static object Resolve(string path)
    {
        string[] parts = path.Split('.');
        object value = HistoryOrientedPageSession.Current.CurrentPage.Locals[parts[0]];
        foreach (string part in parts.Skip(1))
        {
            if (value is IList list && int.TryParse(part, out int index))
            {
                value = list[index];
                continue;
            }
            PropertyInfo property = value.GetType().GetProperty(part);
            value = property != null ? property.GetValue(value) : value.GetType().GetField(part).GetValue(value);
        }
        return value;
    }
}
