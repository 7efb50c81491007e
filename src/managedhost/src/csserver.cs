/*
 * Exposes email composition and sending through a Guid-tagged interface meant for interop callers,
 * with each message addressed by an integer handle. InterfaceImplementation keeps a static
 * handle-to-message table: CreateEmail registers a message, the other calls look it up, CloseEmail
 * disposes and removes it. Results come back as ErrorCodes integers or error strings.
 * TorlerenEmail extends MailMessage and collects every caught exception into one text buffer. A
 * non-empty buffer blocks the first send, and the same buffer is what GetDetailedSendError
 * returns. Sending is asynchronous: SendEmail only starts it, and GetEmailStatus later reports the
 * outcome set by the completion handler.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Runtime.InteropServices;

namespace CSharpServer
{
    #region C++ classes

    /// <summary>
    /// The fixed Guid identifies this interface to interop callers. Most methods return ErrorCodes
    /// values, while the string getters return text even on a bad handle.
    /// </summary>
    [Guid("3498E3D0-7E64-46ae-9258-6C96EBDB36CE")]
    public interface IManagedInterface
    {
        int PrintHi(string name);        

        int CreateEmail(string host, string username, string password, int port, string fromEmail);

        int SetUseSSL(int handle, bool ssl);

        int SetEmailSubject(int handle, string Subject);

        int AppendEmailBodyText(int handle, string Text);

        int SetEmailPriority(int handle, int intPriority);

        int AttachFileToEmail(int handle, string Filepath);

        int AddDestinationEmail(int handle, string EmailAddress, int intType);

        int ExportEmailAsTextFile(int handle, string OutputFile);

        int CloseEmail(int handle);

        int SendEmail(int handle,int timeout);

        string GetDetailedSendError(int handle);

        string GetEmailAsString(int handle);

        int GetEmailStatus(int handle);
        

    }

    /// <summary>
    /// Success is 1 and Error is -1. Valid handles start at 0, so an Error return from CreateEmail
    /// cannot be mistaken for a handle.
    /// </summary>
    public class ErrorCodes
    {
        public ErrorCodes()
        {
            
        }

        public static int Success = 1;
        public static int Error = -1;

    }

    [Guid("27DB80F9-9365-4459-B3CE-FD661F7682F9")]
    public class InterfaceImplementation: IManagedInterface
    {
        /// <summary>
        /// Static, so every InterfaceImplementation instance shares the same messages and handles.
        /// </summary>
        public static Dictionary<int, TorlerenEmail> Mails = new Dictionary<int, TorlerenEmail>();
        /// <summary>
        /// Starts at -1, so the first handle issued is 0. It only ever increases, so a closed
        /// handle's number is never issued again.
        /// </summary>
        public static int Handle = -1;

        public int PrintHi(string name)
        {
            return 33;
        }

        public int CreateEmail(string host, string username, string password, int port, string fromEmail)
        { 
            TorlerenEmail email = new TorlerenEmail(host, username, password,port, fromEmail);

			// An empty log means the From address parsed. Otherwise the message is discarded
			// without a handle and its error text cannot be retrieved.
			if (email.getDetailedSendError() == "")
            {
               try
                {
                    Handle++;
                    Mails.Add(Handle, email);
                    return Handle;
                }
                catch (Exception)
                {
                    return ErrorCodes.Error;
                }
            }
			else
            	return ErrorCodes.Error;
            
        }

        public int SetUseSSL(int handle, bool ssl)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            email.setUseSSL(ssl);

            return ErrorCodes.Success;
        }



        public int SetEmailSubject(int handle, string Subject)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            email.setEmailSubject(Subject);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Linear scan over the table. It returns null for an unknown or already-closed handle, and
        /// every public method turns that into its own error value.
        /// </summary>
        private TorlerenEmail getMailByHandle(int handle)
        {
            Dictionary<int, TorlerenEmail>.Enumerator enumerator = Mails.GetEnumerator();            
            while (enumerator.MoveNext())
            {
                if (enumerator.Current.Key == handle)
                {
                    return enumerator.Current.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Not part of IManagedInterface, so it is reachable only through the class itself.
        /// </summary>
        public bool handleExists(int handle)
        {
           return Mails.ContainsKey(handle);
        }

        public int AppendEmailBodyText(int handle, string Text)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            email.appendEmailBodyText(Text);

            return ErrorCodes.Success;
        }

        public int SetEmailPriority(int handle, int intPriority)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            email.setEmailPriority(intPriority);

            return ErrorCodes.Success;
        }

        public int AttachFileToEmail(int handle, string Filepath)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            string exStr = email.attachFileToEmail(Filepath);
            if (exStr.Equals(""))              
                return ErrorCodes.Success;

            return ErrorCodes.Error;
        }

        public int AddDestinationEmail(int handle, string EmailAddress, int intType)
        {
            TorlerenEmail email = getMailByHandle(handle);

            if (email == null)
                return ErrorCodes.Error;


            TorlerenEmail.DestinationMailType t;
            // 0 maps to To, 1 to CC and 2 to Bcc. Any other value falls back to To.
            switch (intType)
            {
                case 0:
                    t = TorlerenEmail.DestinationMailType.To;
                    break;

                case 1:
                    t = TorlerenEmail.DestinationMailType.CC;
                    break;

                case 2:
                    t = TorlerenEmail.DestinationMailType.Bcc;
                    break;

                default:
                    t = TorlerenEmail.DestinationMailType.To;

                    break;
            }

            string exStr = email.addDestinationEmail(EmailAddress, t);
            if (exStr.Equals(""))           
                return ErrorCodes.Success;           

            return ErrorCodes.Error;
        }

        /// <summary>
        /// Success means the asynchronous send started, not that the mail was delivered. Poll
        /// GetEmailStatus for the outcome. Error comes from the thrown validation failure in
        /// sendEmail.
        /// </summary>
        public int SendEmail(int handle, int Timeout)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            try
            {
                email.sendEmail(Timeout);
            }
            catch (Exception)
            {
                return ErrorCodes.Error;
            }

            return ErrorCodes.Success;
        }

        public string GetDetailedSendError(int handle)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return "The Email does not exist.";

            return email.getDetailedSendError();
        }

        /// <summary>
        /// Disposes the message before removing it, so later calls with this handle return Error or
        /// the not-found strings.
        /// </summary>
        public int CloseEmail(int handle)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            email.closeEmail();
            Mails.Remove(handle);

            return ErrorCodes.Success;
        }

        public int ExportEmailAsTextFile(int handle, string OutputFile)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            // Always returns Success, because Logger.Append swallows its I/O errors.
            return email.exportEmailAsTextFile(OutputFile);
        }

        public string GetEmailAsString(int handle)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return "ERROR: Invalid Email Handle!";

            return email.ToString();
        }

        /// <summary>
        /// 1 means not yet sent, 2 in progress, 3 sent and 0 failed, with -1 for an unknown handle.
        /// </summary>
        public int GetEmailStatus(int handle)
        {
            TorlerenEmail email = getMailByHandle(handle);
            if (email == null)
                return ErrorCodes.Error;

            return email.getStatus();
        }


    }
    # endregion

    public class TorlerenEmail : System.Net.Mail.MailMessage
    {
        #region Constants
        public const int DEFAULT_SMTP_PORT = 25;
        public const string DEFAULT_SMTP_HOST = "localhost";
        #endregion

        #region Member variables

        private string userName;
        private string password;
        private int port = DEFAULT_SMTP_PORT;
        private string host = DEFAULT_SMTP_HOST;
        private bool useSSL = false;
        private int timeOut = 10000;
        /// <summary>
        /// 1 means not yet sent, 2 send started, 3 completed and 0 failed. Only sendEmail and
        /// sendCompleted change it.
        /// </summary>
        private int emailStatus=1;
        private int mailMsgPriority=0;

        /// <summary>
        /// Doubles as the validity flag. IsValidMail treats any text here as a blocking error
        /// before the first send.
        /// </summary>
        private string logMessages="";

        #endregion

        #region Member methods 

        public TorlerenEmail(string host, string username, string password, int port, string fromEmail)
        {
            this.host = host;

            this.port = port;

            userName = username;
            this.password = password;
            DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

            // An unparsable address is recorded rather than thrown. That leaves logMessages
            // non-empty, so CreateEmail rejects the message.
            try
            {
                this.From = new MailAddress(fromEmail);
                this.ReplyTo = new MailAddress(fromEmail);
            }
            catch (Exception ex)
            {
                recordTheException("Error - MailFrom property:  ", ex);
            }
        }

        public void setUseSSL(bool ssl)
        {
            useSSL = ssl;
        }

        public bool getUseSSL()
        {
            return useSSL;
        }

        /// <summary>
        /// Appends to logMessages and also returns the text, so callers can signal failure with a
        /// non-empty string.
        /// </summary>
        private string recordTheException(string key, Exception ex)
        {
            string exceptionStr = string.Empty;
            exceptionStr += key;
            exceptionStr += getDetailErrorsForAnException(ex);
            logMessages +=exceptionStr;
           
            return exceptionStr;
        }
        public void setEmailSubject(string subject)
        {
            base.Subject = subject;
        }

        /// <summary>
        /// Each call adds a line: appending "a" then "b" gives "a", newline, "b", newline.
        /// </summary>
        public void appendEmailBodyText(string Text)
        {
            this.BodyEncoding = System.Text.Encoding.UTF8;
            base.Body += Text;
            base.Body += Environment.NewLine;
        }

        /// <summary>
        /// Values other than 0, 1 and 2 are stored but leave the MailPriority unchanged.
        /// </summary>
        public void setEmailPriority(int priority)
        {
            mailMsgPriority = priority;
            switch (this.mailMsgPriority)
            {
                case 0:
                    base.Priority = MailPriority.Normal;
                    break;
                case 1:
                    base.Priority = MailPriority.Low;
                    break;
                case 2:
                    base.Priority = MailPriority.High;
                    break;
            }
        }

        public void setTimeOut(int to)
        {
            timeOut = to;
        }

        /// <summary>
        /// Constructing the Attachment opens the file, so a bad path fails here and is recorded.
        /// </summary>
        public string attachFileToEmail(string Filepath)
        {
            string exStr = "";
            Attachment att = null;
            try
            {
                att = new Attachment(Filepath);
                base.Attachments.Add(att);

            }
            catch (Exception ex)
            {
                exStr = recordTheException("Error - AttachFile property:  ", ex);
            }
            return exStr;
        }

        /// <summary>
        /// The enum has only three values, so the default branch is reached only through a cast of
        /// some other integer.
        /// </summary>
        public string addDestinationEmail(string emailAddress, DestinationMailType type)
        {
            string exceptionStr = string.Empty;
            try
            {
                switch (type)
                {
                    case DestinationMailType.To:
                        To.Add(emailAddress);
                        break;
                    case DestinationMailType.CC:
                        CC.Add(emailAddress);
                        break;
                    case DestinationMailType.Bcc:
                        Bcc.Add(emailAddress);
                        break;
                    default:
                        CC.Add(emailAddress);
                        break;
                }
            }
            catch (Exception ex)
            {
                exceptionStr = recordTheException("Error - DestinationEmail property:  ", ex);
            }
            return exceptionStr;
        }

        public void sendEmail(int timeOut)
        {
            setTimeOut(timeOut);
            sendEmail();
        }

        /// <summary>
        /// Validation runs only while the status is 1. After any send attempt the status is no
        /// longer 1, so later calls skip it.
        /// </summary>
        public void sendEmail()
        {
            string exStr = string.Empty;
            if (emailStatus == 1 && !IsValidMail())
            {
                exStr = "The email does not have all required information";
                logMessages += Environment.NewLine + exStr;
                throw new InvalidOperationException(exStr);
            }

            try
            {
                SmtpClient smtpClient = new SmtpClient();

                smtpClient.Host = host;
                smtpClient.Port = port;
                smtpClient.Timeout = timeOut;
                smtpClient.EnableSsl = getUseSSL();
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(userName, password);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Status is set to in-progress and the handler is attached before SendAsync, so
                // the completion handler's status always comes after this one.
                emailStatus = 2;                //in progress
                smtpClient.SendCompleted += new SendCompletedEventHandler(sendCompleted);
                smtpClient.SendAsync(this, null);
            }
            catch (Exception ex)
            {
                // recordTheException has already appended to logMessages. Assigning its result
                // then leaves only this error in the buffer.
                logMessages = recordTheException("Error - sending ... :  ", ex);
                emailStatus = 0;            //failed
            }
        }

        /// <summary>
        /// Each branch replaces logMessages rather than appending, so earlier recorded errors are
        /// dropped once a send completes.
        /// </summary>
        private void sendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                emailStatus = 0;            //failed
                logMessages = "Message cancelled";
            }
            else if (e.Error != null)
            {
                emailStatus = 0;            //failed
                logMessages = "Mail send error: " + e.Error.ToString();
            }
            else
            {
                emailStatus = 3;                //sucess
                logMessages = "Mail sent sucessfully!";
            }
        }

        private bool IsValidMail()
        {
            return (logMessages == string.Empty);
        }

        /// <summary>
        /// Recurses through the inner exceptions from outer to inner, putting each message on its
        /// own new line. An exception with one inner exception yields newline, outer message,
        /// newline, inner message.
        /// </summary>
        private static string getDetailErrorsForAnException(Exception ex)
        {
            string exceptionString = string.Empty;
            exceptionString += Environment.NewLine;
            exceptionString += ex.Message;

            Exception exInner = ex.InnerException;
            if (exInner != null)
            {
               exceptionString += getDetailErrorsForAnException(exInner);
            }
            return exceptionString;
        }

        public string getDetailedSendError()
        {
            return logMessages;
        }

        public void closeEmail()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Builds a labelled multi-line summary for GetEmailAsString and the text export. The
        /// password is always masked.
        /// </summary>
        public override string ToString()
        {
            StringBuilder valuesSet = new StringBuilder();

            string strTitle = "Host";
            string strValue = host;
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "Port";
            strValue = port.ToString();
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "Use SSL";
            strValue = getUseSSL().ToString();
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "User Name";
            strValue = userName;
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "Password";
            strValue = "*****";
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "From";
            strValue = this.From.Address;
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "To";
            strValue = GetAddresses(this.To);
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "CC";
            strValue = GetAddresses(this.CC);
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "Bcc";
            strValue = GetAddresses(this.Bcc);
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "Prioirity";
            strValue = this.Priority.ToString();
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);
            valuesSet.Append(Environment.NewLine);

            strTitle = "Subject";
            strValue = this.Subject;
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "Mail Body";
            strValue = base.Body;
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            strTitle = "Attachments";
            strValue = getAttachedFileNames();
            valuesSet.Append(string.Format("{0}: {1}", strTitle, strValue));
            valuesSet.Append(Environment.NewLine);

            return valuesSet.ToString();
        }

        private string getAttachedFileNames()
        {
            string names = "";
            foreach (Attachment attachment in this.Attachments)
            {
                names = names + attachment.Name + " ; ";
            }

            return names;
        }
       
        /// <summary>
        /// Creating a Logger here resets the shared log path to OutputFile for every Logger. It may
        /// also trigger rotation. Passing INFO as both level and threshold makes the write always
        /// pass the priority check.
        /// </summary>
        public int exportEmailAsTextFile(string OutputFile)
        {
            Logger logger = new Logger(OutputFile);
            logger.Append(this.ToString(), Logger.Priority.INFO, Logger.Priority.INFO);
            return ErrorCodes.Success;
        }

        #endregion

        #region public enums

        public enum DestinationMailType
        {
            To = 0,
            CC,
            Bcc,
        }
        #endregion

        #region public static methods
        /// <summary>
        /// Joins with ", " and no trailing separator, so three addresses a, b, c give "a, b, c" and
        /// an empty collection gives "".
        /// </summary>
        public static string GetAddresses(System.Net.Mail.MailAddressCollection collection)
        {
            string str = "";
            int i = 0;
            foreach (MailAddress a in collection)
            {
                str += a.Address;
                if (i < collection.Count - 1)
                {
                    str += ", ";
                }
                i++;
            }

            return str;
        }

        public int getStatus()
        {
            return emailStatus;
        }
        #endregion
    }
}
