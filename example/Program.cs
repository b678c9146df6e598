// The example host: does SimHub's part, and no more, on the stand-in of stubs/SimHub.
// dotnet run --project example -- FRAME.json
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Caltavel.SimHub;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example FRAME.json");
    return 2;
}
JObject file = JObject.Parse(File.ReadAllText(args[0]));
PluginManager pluginManager = new PluginManager();
foreach (JProperty property in ((JObject)file["Properties"]).Properties())
{
    pluginManager.SetPropertyValue(property.Name, ((JValue)property.Value).Value);
}
CaltavelTyres plugin = new CaltavelTyres();
plugin.Init(pluginManager);
GameData data = null;
// Every 100 ms for 3 seconds, each time with a new frame, as SimHub hands over one at each update.
for (int i = 0; i < 30; i++)
{
    data = file["GameData"].ToObject<GameData>();
    PluginManagerEvents.Instance.RaisePreUpdate(data);
    Thread.Sleep(100);
}
foreach (string name in pluginManager.PropertyNames.Where(n => n.StartsWith("CaltavelTyres.")))
{
    Console.WriteLine(name + " = " + pluginManager.GetPropertyValue(name));
}
string[] channels = StandardTyreChannels.Layout().Concat(StandardPressureChannels.Layout).Concat(StandardWearChannels.Layout).ToArray();
Print("The last frame's standard tyre channels:", data.NewData, channels);
plugin.End(pluginManager);
Print("After End:", data.NewData, channels);
return 0;

static void Print(string title, StatusDataBase frame, string[] channels)
{
    Console.WriteLine(title);
    foreach (string name in channels)
    {
        Console.WriteLine(name + " = " + typeof(StatusDataBase).GetProperty(name).GetValue(frame));
    }
}
