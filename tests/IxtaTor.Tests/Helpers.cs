/*
 * Shared by the tests. Sta.Run runs a test body on a new STA thread, which every WPF object needs
 * (the document's display bitmap, bitmap sources, canvases), and rethrows whatever the body threw,
 * so a failed assertion fails the test. Make builds the small documents, layers and temp file
 * names the tests work on.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using IxtaTor.Core;

namespace IxtaTor.Tests;

static class Sta
{
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        var t = new Thread(() =>
        {
            try { body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        error?.Throw();
    }
}

static class Make
{
    /// <summary>A new document as File ▸ New makes it: one layer of the colour bg.</summary>
    public static Document Doc(int w, int h, uint bg) => Document.CreateBlank(w, h, "Test", Px.ToColor(bg));

    public static uint[] Solid(int n, uint c)
    {
        var a = new uint[n];
        Array.Fill(a, c);
        return a;
    }

    /// <summary>A document-sized layer put on top of the stack (index 0) and made active.</summary>
    public static Layer Top(Document d, string name, uint[] px)
    {
        var l = new Layer(name, d.Width, d.Height, px);
        d.Layers.Insert(0, l);
        d.ActiveLayer = l;
        return l;
    }

    /// <summary>A unique file name in the temp folder; the test deletes it.</summary>
    public static string TempPath(string ext) => Path.Combine(Path.GetTempPath(), "ixtator-test-" + Guid.NewGuid().ToString("N") + ext);
}
