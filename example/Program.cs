/*
 * Plays a COM client: wraps a file in a MIME header, sends it to a user's mailbox, lists the
 * mailbox, receives the newest message with its attachment and takes the header off again.
 * Usage: Example.exe <server folder> <user> <file>
 */
using System;
using System.IO;
using System.Linq;
using BapiWrapper;

static class Program
{
    static IBapiNativeMethods bapi;

    /// <summary>
    /// Prints the call's name and result, and on failure the wrapper's last error text read with a
    /// limit of 1025; it returns result unchanged so the calls below can be chained with
    /// &amp;&amp;.
    /// </summary>
    static bool Report(string call, bool result)
    {
        Console.WriteLine(call + ": " + result);
        if (!result)
            Console.WriteLine("  " + bapi.GetLastErrorMessage(1025));
        return result;
    }

    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: Example.exe <server folder> <user> <file>");
            // Exit code 2 means wrong usage, 1 a failed step and 0 success.
            return 2;
        }
        string server = args[0], user = args[1], file = args[2];
        string outDir = Directory.CreateDirectory(Path.Combine(server, "out")).FullName;
        // For file C:\docs\a.txt and server folder S, the copy with the MIME header becomes
        // S\out\a.txt.mime, and the list file sits next to it.
        string wrapped = Path.Combine(outDir, Path.GetFileName(file) + ".mime");
        string list = Path.Combine(outDir, "list.txt");
        bapi = new BapiNativeMethods();

        int mimeType = 0;
        string nameAttrib = "";
        bool ok = Report("GetMimeType", bapi.GetMimeType(file, ref mimeType, ref nameAttrib));
        Console.WriteLine("  MIME type " + mimeType);
        // Each later step is chained with &&, so the first failure skips the rest, while
        // Disconnect and Close below still run.
        ok = ok && Report("AddMimeheader", bapi.AddMimeheader(file, wrapped, mimeType, nameAttrib));
        ok = ok && Report("Connect", bapi.Connect("example", 0, server, 30, user, ""));
        // Sender and recipient are both user, so the message lands in the connected user's own
        // mailbox.
        ok = ok && Report("SendMessage", bapi.SendMessage("example", wrapped, user, user, "Example", ""));
        ok = ok && Report("ReceiveList", bapi.ReceiveList("example", list));
        if (ok)
        {
            string[] messages = File.ReadAllLines(list);
            messages.ToList().ForEach(line => Console.WriteLine("  " + line));
            // Each list line starts with the message number before a tab, and the last line is
            // taken as the newest, so '2\talice\tReminder' gives 2.
            int newest = int.Parse(messages.Last().Split('\t')[0]);
            // The attachment is saved in outDir under its own name, which is the same path as
            // wrapped because both lie in outDir; stripping its header writes S\out\a.txt.
            ok = Report("ReceiveMessage", bapi.ReceiveMessage("example", newest, list, true, outDir, true))
                 && Report("RemoveMimeheader", bapi.RemoveMimeheader(
                        Path.Combine(outDir, Path.GetFileName(wrapped)),
                        Path.Combine(outDir, Path.GetFileName(file))));
        }
        // Its result is printed but not folded into ok.
        Report("Disconnect", bapi.Disconnect("example"));
        bapi.Close();
        Console.WriteLine(ok ? "received " + Path.Combine(outDir, Path.GetFileName(file)) : "failed");
        return ok ? 0 : 1;
    }
}
