/*
 * Runs the email handle API end to end from the command line. It creates an email from the
 * arguments, then adds the subject, the body from standard input, one recipient and an optional
 * attachment. It prints and exports the email, sends it and polls its status. Once the handle
 * exists, every failure closes it before the program exits with 1.
 */
using System;
using System.Threading;
using CSharpServer;

namespace SendEmail
{
    // Does the native caller's part: holds IManagedInterface, as COM would hand it over.
    public class Program
    {
        public static int Main(string[] args)
        {
            // Eight arguments are required, and a ninth, if given, is the attachment path.
            if (args.Length < 8)
            {
                Console.Error.WriteLine("usage: HOST PORT USER PASSWORD FROM TO SUBJECT EXPORTFILE [ATTACHMENT] < body");
                return 1;
            }

            IManagedInterface mail = new InterfaceImplementation();
            Console.WriteLine("PrintHi: {0}", mail.PrintHi("SendEmail"));

            // CreateEmail takes host, user, password, port and from, so the port in args[1] moves
            // to fourth place.
            int handle = mail.CreateEmail(args[0], args[2], args[3], int.Parse(args[1]), args[4]);
            if (handle == ErrorCodes.Error)
            {
                Console.Error.WriteLine("Could not create the email from {0}: is the address well formed?", args[4]);
                return 1;
            }

            mail.SetEmailSubject(handle, args[6]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                mail.AppendEmailBodyText(handle, line);
            }

            // Because of the short-circuit, the attachment is tried only after the recipient is
            // accepted, and only when a ninth argument exists.
            if (mail.AddDestinationEmail(handle, args[5], 0) == ErrorCodes.Error
                || (args.Length > 8 && mail.AttachFileToEmail(handle, args[8]) == ErrorCodes.Error))
            {
                return fail(mail, handle);
            }

            Console.WriteLine(mail.GetEmailAsString(handle));
            mail.ExportEmailAsTextFile(handle, args[7]);

            if (mail.SendEmail(handle, 10000) == ErrorCodes.Error)
            {
                return fail(mail, handle);
            }
            // Polls every 100 ms while the status is 2, for at most 15 seconds; a send still
            // running after that exits with 1, because only status 3 returns 0.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (mail.GetEmailStatus(handle) == 2 && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }

            int status = mail.GetEmailStatus(handle);
            Console.WriteLine("Status: {0}", status);
            Console.WriteLine(mail.GetDetailedSendError(handle));
            mail.CloseEmail(handle);
            return status == 3 ? 0 : 1;
        }

        private static int fail(IManagedInterface mail, int handle)
        {
            Console.Error.WriteLine(mail.GetDetailedSendError(handle));
            mail.CloseEmail(handle);
            return 1;
        }
    }
}
