/*
 * Downloads each CRL file named in the comma-separated ListOfCRLFiles setting into a crlfiles
 * folder under the program directory and copies it to DownloadDirectory. It then reads each file's
 * next-update date and, when CheckDate reports a warning, emails a manager and an admin. Two flags
 * carry failures across the whole loop and decide which summary lines are logged at the end.
 */
using System;
using System.Configuration;
using CRLData;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using Logger;

namespace CRLMonitor
{
    class Monitor
    {
        /// <summary>
        /// Main fucntion for CRL Monitor
        /// Read all config info from App.Config
        /// Do all logic for downloading CRL Files from LRA site
        /// Check when CRL file was updated
        /// Generate Messages
        /// Send Messages via SMTP Server
        /// </summary>
        /// <param name="args">Start parameters</param>
        [STAThread]
        static void Main(string[] args)
        {
            // Both flags start true and are only ever cleared inside the loop, so one failing file
            // is enough to suppress the matching summary message at the end.
            bool downloadOK = true;
            bool checkDateIsOK = true;
           
            CRLAccess objCRLAccess = new CRLAccess();
            LogWriter logWriter = new LogWriter();

            string fileList = ConfigurationManager.AppSettings["ListOfCRLFiles"];
            string destinationDir = ConfigurationManager.AppSettings["DownloadDirectory"];

            logWriter.Info(string.Format("List of crl files: {0}", fileList));

            char[] charSeparator = new char[] { ',' };
            // Names are not trimmed, so "a.crl, b.crl" yields " b.crl" with a leading space. A
            // trailing comma yields an empty name. The setting must be present, since Split is
            // called on it directly.
            string[] listOfFiles = fileList.Split(charSeparator);
            foreach (string fileName in listOfFiles)
            {

                // Download CRL File and Save to local folder
                if (objCRLAccess.DownloadFile(fileName, ConfigurationManager.AppSettings["SourceURL"], AppDomain.CurrentDomain.BaseDirectory + "\\crlfiles\\"))
                {
                    try
                    {
                        // destinationDir is joined to the name without a separator, so the setting
                        // must end with one. Existing files are overwritten.
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "\\crlfiles\\" + fileName, destinationDir + fileName, true);
                    }
                    catch(Exception ex)
                    {
                        // A copy failure is only logged; it does not clear downloadOK.
                        logWriter.Info(string.Format("You have to create folder {0} or {1}", AppDomain.CurrentDomain.BaseDirectory + "\\crlfiles\\", destinationDir));
                        logWriter.Error(ex.Message);
                    }
                }
                else
                {
                    // A failed download does not skip the date check below, which reads whatever
                    // file is already in the crlfiles folder under this name.
                    downloadOK = false;
                }


                string folder = AppDomain.CurrentDomain.BaseDirectory + "\\crlfiles\\";
                // The bytes only decide whether the date check runs; GetNextUpdate reads the date
                // from the file path again.
                byte[] crlData = objCRLAccess.GetBytesFromFile(fileName, AppDomain.CurrentDomain.BaseDirectory + "\\crlfiles\\");


                if (crlData != null)
                {
                    DateTime dateTime = objCRLAccess.GetNextUpdate(folder + fileName);
                    // The gap is measured from the current local time to the file's next-update
                    // time.
                    int expiredDays = objCRLAccess.CheckDate(DateTime.Now, dateTime);
                    string mailIsActive = ConfigurationManager.AppSettings["SendMail"];

                    // 1000 is the value CheckDate returns when no warning is due; any other value,
                    // including negatives for an overdue list, clears checkDateIsOK and, when
                    // SendMail is exactly "true", triggers both mails.
                    if (expiredDays != 1000)
                    {
                        checkDateIsOK = false;
                    }
                    if (expiredDays != 1000 && mailIsActive=="true")
                    {

                        // Send mail to CRL Manager
                        MailSender mailSender = new MailSender();
                        mailSender.ConfigurateSMTPServer();

                        // The template is filled by plain text replacement. For file "a.crl" with
                        // expiredDays 5, #filename# becomes "a.crl" and #WarningTime# becomes "5".
                        string mailBody = ConfigurationManager.AppSettings["MailBody"].Replace("#filename#", fileName)
                                                      .Replace("#WarningTime#", expiredDays.ToString())
                                                      .Replace("#SourceURL#", ConfigurationManager.AppSettings["SourceURL"]);
                        if (expiredDays < 0)
                        {
                            // For expiredDays -3 this looks for "will expire in -3 days". The
                            // wording changes only if the template has exactly that phrase around
                            // #WarningTime#.
                            mailBody = mailBody.Replace("will expire in " + expiredDays + " days", "already expired");
                        }

                        try
                        {
                            // If MailFrom or MailTo is empty, no mail is built, but the body is
                            // still logged and the sender cleaned.
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailFrom"]) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailTo"]))
                            {
                                MailMessage message = mailSender.BuildMessage(ConfigurationManager.AppSettings["MailFrom"],
                                                                         ConfigurationManager.AppSettings["MailTo"],
                                                                         ConfigurationManager.AppSettings["MailSubject"],
                                                                         mailBody);

                                mailSender.Send(message);
                            }
                           // Only the manager body reaches the info log. If Send throws, this
                           // logging and CleanMessage are skipped.
                           logWriter.Info(mailBody);
                            mailSender.CleanMessage();

                        }
                        catch (Exception ex)
                        {
                            // Send failures go both to the CRLData exception writer and to the
                            // log, and the loop continues with the admin mail and the remaining
                            // files.
                            CRLData.Exceptions objExceptions = new CRLData.Exceptions();
                            objExceptions.WriteException(fileName + ": " +ex.Message, DateTime.Now.ToString());

                            logWriter.Error(string.Format("Can't send mail to {0}", ConfigurationManager.AppSettings["MailTo"]));
                            logWriter.Error(ex.Message);
                        }

                        // Send mail to CRL Admin
                        
                        MailSender mailAdminSender = new MailSender();
                        // A separate sender is configured for the admin mail, so it is tried
                        // whatever happened with the manager mail.
                        mailAdminSender.ConfigurateSMTPServer();
                       
                        // Unlike the manager body, the admin template also gets #MinistryName#.
                        // The same "already expired" substitution follows.
                        mailBody = ConfigurationManager.AppSettings["MailBodyAdmin"].Replace("#filename#", fileName)
                                                      .Replace("#WarningTime#", expiredDays.ToString())
                                                      .Replace("#MinistryName#", ConfigurationManager.AppSettings["MinistryName"])
                                                      .Replace("#SourceURL#", ConfigurationManager.AppSettings["SourceURL"]);
                        if (expiredDays < 0)
                        {
                            mailBody = mailBody.Replace("will expire in " + expiredDays + " days", "already expired");
                        }

                        try
                        {
                            // The admin mail reuses MailFrom and MailSubject but is addressed to
                            // MailToAdmin. An empty address skips it without error.
                            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailFrom"]) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["MailToAdmin"]))
                            {
                                MailMessage message = mailAdminSender.BuildMessage(ConfigurationManager.AppSettings["MailFrom"],
                                                                         ConfigurationManager.AppSettings["MailToAdmin"],
                                                                         ConfigurationManager.AppSettings["MailSubject"],
                                                                         mailBody);

                                mailAdminSender.Send(message);
                            }
                            mailAdminSender.CleanMessage();

                        }
                        catch (Exception ex)
                        {
                            CRLData.Exceptions objExceptions = new CRLData.Exceptions();
                            objExceptions.WriteException(fileName + ": " + ex.Message, DateTime.Now.ToString());
                            logWriter.Error(string.Format("Can't send mail to {0}", ConfigurationManager.AppSettings["MailToAdmin"]));
                            logWriter.Error(ex.Message);
                        }
                    }
                }
            }
            // The success line needs both all downloads and all date checks to have passed; copy
            // failures do not count.
            if (downloadOK==true)
            {
                if (checkDateIsOK == true)
                {
                    logWriter.Info(string.Format("The CRL Download was successful"));
                }
            }
            // This line depends only on the date checks, so it can be logged even when some
            // downloads failed.
            if (checkDateIsOK == true)
            {
                logWriter.Info(string.Format("CRL Files are Current"));
            }
        }

    }
}
