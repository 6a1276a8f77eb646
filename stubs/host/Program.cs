/*
 * Plain stand-in for the CAD host: the program that loads the add-in as the host does. It opens
 * the design file given as its argument (an empty or missing file is a new design with one 3D
 * model Default), loads MstMcp.dll from its own folder, creates the class marked [AddIn] through
 * its private IntPtr constructor, calls Run and runs the WinForms message loop on its main thread.
 * Key-ins come from standard input, one a line, and run on the main thread: a line that matches
 * the add-in's key-in table (its commands.xml resource) calls that handler with the rest of the
 * line, any other line goes to Session.Keyin, and EXIT or the end of input unloads the add-in and
 * quits. The host has no screen of its own: it writes what a message box says to standard output
 * and closes the box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Bentley.MstnPlatformNET;

namespace CadHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string design = args.Length > 0 ? args[0] : "untitled.dgn";
            if (Session.Instance.NewDesignFile(design) != 0) return 1;

            Assembly addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MstMcp.dll"));
            Type type = addin.GetTypes().First(t => t.GetCustomAttributes(typeof(AddInAttribute), false).Length > 0);
            var instance = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            KeyinTable keyins = KeyinTable.Load(addin);

            var anchor = new Control();
            anchor.CreateControl();
            IntPtr unused = anchor.Handle;
            Application.Idle += delegate { Session.Instance.EndStep(); };
            var dialogs = new System.Windows.Forms.Timer { Interval = 100 };
            dialogs.Tick += delegate { EchoDialogs(); };
            dialogs.Start();

            instance.Load(args.Skip(1).ToArray());
            Console.WriteLine("host: add-in loaded");

            var reader = new Thread(delegate ()
            {
                string line;
                while ((line = Console.ReadLine()) != null && !line.Trim().Equals("EXIT", StringComparison.OrdinalIgnoreCase))
                {
                    string keyin = line;
                    anchor.BeginInvoke(new Action(delegate { RunKeyin(keyins, keyin); }));
                }
                anchor.BeginInvoke(new Action(delegate
                {
                    instance.Unload();
                    Console.WriteLine("host: add-in unloaded");
                    Application.Exit();
                }));
            }) { IsBackground = true, Name = "host-keyins" };
            reader.Start();

            Application.Run();
            return 0;
        }

        private static void RunKeyin(KeyinTable keyins, string line)
        {
            if (line.Trim().Length == 0) return;
            try
            {
                if (!keyins.Run(line)) Session.Instance.Keyin(line);
            }
            catch (Exception ex)
            {
                Console.WriteLine("host: key-in failed: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>Writes each open message box's caption and text to standard output and closes it.</summary>
        private static void EchoDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.GetType().Name.Contains("MessageBox") || !form.Visible) continue;
                FieldInfo text = form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(f => f.FieldType == typeof(string));
                string message = text == null ? "" : (string)text.GetValue(form);
                Console.WriteLine("host: dialog [" + form.Text + "] " + (message ?? "").Replace("\n", " | "));
                form.Close();
            }
        }
    }

    /// <summary>The add-in's key-in table: KeyinHandler entries of its commands.xml map a key-in to a static method.</summary>
    internal sealed class KeyinTable
    {
        private readonly List<KeyValuePair<string, MethodInfo>> m_handlers = new List<KeyValuePair<string, MethodInfo>>();

        internal static KeyinTable Load(Assembly addin)
        {
            var table = new KeyinTable();
            string resource = addin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("commands.xml", StringComparison.OrdinalIgnoreCase));
            if (resource == null) return table;
            using (Stream stream = addin.GetManifestResourceStream(resource))
            {
                foreach (XElement handler in XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "KeyinHandler"))
                {
                    string keyin = Normalize((string)handler.Attribute("Keyin") ?? "");
                    string function = (string)handler.Attribute("Function") ?? "";
                    int dot = function.LastIndexOf('.');
                    Type type = dot < 0 ? null : addin.GetType(function.Substring(0, dot));
                    MethodInfo method = type == null ? null : type.GetMethod(function.Substring(dot + 1), BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                    if (keyin.Length > 0 && method != null) table.m_handlers.Add(new KeyValuePair<string, MethodInfo>(keyin, method));
                }
            }
            table.m_handlers.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
            return table;
        }

        private static string Normalize(string text)
        {
            return string.Join(" ", text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        }

        /// <summary>Calls the handler whose key-in starts the line; false when none does.</summary>
        internal bool Run(string line)
        {
            string normalized = Normalize(line);
            foreach (KeyValuePair<string, MethodInfo> handler in m_handlers)
            {
                if (normalized != handler.Key && !normalized.StartsWith(handler.Key + " ", StringComparison.Ordinal)) continue;
                handler.Value.Invoke(null, new object[] { normalized == handler.Key ? "" : line.Trim().Substring(LeadingLength(line.Trim(), handler.Key)).Trim() });
                return true;
            }
            return false;
        }

        /// <summary>The length of the line's first words that make up the key-in.</summary>
        private static int LeadingLength(string line, string keyin)
        {
            int words = keyin.Split(' ').Length, i = 0;
            for (int w = 0; w < words; w++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
            }
            return i;
        }
    }
}
