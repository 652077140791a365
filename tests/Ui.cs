using System;
using System.Collections.Generic;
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

    // Answers the message boxes shown while run works, in turn, and gives back their texts.
    public static List<string> Answer(Action run, params DialogResult[] answers)
    {
        var texts = new List<string>();
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms)
                if (box.GetType().Name == "MessageBoxForm" && box.Visible && box.DialogResult == DialogResult.None)
                {
                    texts.Add(Get<string>(box, "msgbox_text"));
                    box.DialogResult = texts.Count <= answers.Length ? answers[texts.Count - 1] : DialogResult.Cancel;
                    break;
                }
        };
        timer.Start();
        try { run(); }
        finally { timer.Dispose(); }
        return texts;
    }

    public static T Get<T>(object owner, string field)
    {
        return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    public static object Call(object owner, string method, params object[] arguments)
    {
        // A Type as the owner calls a static method of that type.
        Type type = owner as Type ?? owner.GetType();
        return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(owner is Type ? null : owner, arguments);
    }
}
