using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

// Runs the message loop until a condition holds, and reads the private parts that the tests watch.
internal static class Ui
{
    public static bool Until(Func<bool> condition, int milliseconds = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds) return false;
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
        return true;
    }

    public static T Get<T>(object owner, string field)
    {
        return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    public static object Call(object owner, string method, params object[] arguments)
    {
        return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(owner, arguments);
    }
}
