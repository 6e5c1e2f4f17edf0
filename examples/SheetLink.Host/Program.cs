/*
 * A short host that plays Revit's part on a machine without Revit: it builds a small model in the
 * Revit stand-in (stubs/RevitAPI), starts the add-in through App.OnStartup, runs the SheetLink
 * command with that model active and again with no document, and prints each result and message.
 * Off Windows the command reaches the WPF window and reports that WPF can't be loaded.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SheetLink.Host;

public static class Program
{
    public static int Main()
    {
        var application = new Application();
        var doc = application.AddDocument(new Document("示例项目", Path.Combine(Path.GetTempPath(), "示例项目.rvt")));
        var walls = new Category(new ElementId(-2000011), "墙");
        var type = doc.AddElement(new ElementType("常规 - 200mm", walls));
        type.AddParameter(Parameter.Length("厚度", 200 / 304.8));
        for (int i = 1; i <= 3; i++)
        {
            var wall = doc.AddElement(new Element("墙 " + i, walls) { TypeId = type.Id });
            wall.AddParameter(Parameter.Text("注释", "第 " + i + " 面墙", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        }

        var startup = new UIControlledApplication(new ControlledApplication(application));
        var started = new App().OnStartup(startup);
        Console.WriteLine($"App.OnStartup：{started}");

        var uiApp = new UIApplication(application);
        var elements = new ElementSet();
        string message = string.Empty;
        var result = new Command().Execute(new ExternalCommandData { Application = uiApp }, ref message, elements);
        Console.WriteLine($"Command.Execute（{doc.Title}）：{result}");
        Console.WriteLine(message);

        uiApp.ActiveUIDocument = null;
        message = string.Empty;
        result = new Command().Execute(new ExternalCommandData { Application = uiApp }, ref message, elements);
        Console.WriteLine($"Command.Execute（没有文档）：{result}");
        Console.WriteLine(message);
        return 0;
    }
}
