/*
 * Prints the body of a URL when given one argument, or downloads it to a file while printing
 * percent progress when given two. It exits with 0 on success, 1 on failure and 2 when no
 * arguments are given.
 */
using System;
using System.Threading.Tasks;
using Updater.HTTP;

namespace Updater;

internal static class Program
{
    internal static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Updater <url> [zipPath]");
            return 2;
        }

        if (args.Length == 1)
        {
            string text = DownloadManager.DownloadString(args[0]);
            if (text == null)
            {
                Console.Error.WriteLine("could not fetch " + args[0]);
                return 1;
            }

            Console.Write(text);
            return 0;
        }

        var finished = new TaskCompletionSource<bool>();
        DownloadManager.DownloadFileAsync(args[0], args[1], progress => Console.WriteLine(progress + "%"), finished.SetResult);
        // Reading Result blocks until the completion callback sets the outcome, so the process
        // stays alive while the download runs in the background.
        if (finished.Task.Result)
            return 0;

        Console.Error.WriteLine("could not download " + args[0]);
        return 1;
    }
}
