/*
 * Sends one alert through up to two independent channels: an HTTP POST to a ntfy URL and an SMTP
 * email, each tried only when its host or URL setting is non-empty. Each channel has its own
 * try/catch, so a failed POST never stops the email, and errors are logged instead of thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ValdeLio
{
    public static class Notifier
    {
        public static void Send(AlertCfg a, string title, string text)
        {
            if (!string.IsNullOrEmpty(a.NtfyUrl))
            {
                try
                {
                    // Uses OR so that TLS 1.2 is added to the process-wide protocol set without
                    // disabling the protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var req = (HttpWebRequest)WebRequest.Create(a.NtfyUrl);
                    req.Method = "POST"; req.Timeout = 15000;
                    req.Headers["Title"] = title.Length > 200 ? title.Substring(0, 200) : title;
                    req.Headers["Priority"] = "high";
                    req.Headers["Tags"] = "rotating_light";
                    if (!string.IsNullOrEmpty(a.NtfyToken)) req.Headers["Authorization"] = "Bearer " + a.NtfyToken;
                    var body = Encoding.UTF8.GetBytes(text);
                    req.ContentLength = body.Length;
                    using (var s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
                    // GetResponse completes the request and throws on an error status, which the
                    // catch below logs; the response body is unused.
                    using (var r = (HttpWebResponse)req.GetResponse()) { }
                    Log.W("alert sent via ntfy");
                }
                catch (Exception e) { Log.W("ntfy failed: " + e.Message); }
            }
            if (!string.IsNullOrEmpty(a.SmtpHost))
            {
                try
                {
                    string pass = null;
                    if (a.SmtpPassProtected != null)
                    {
                        // The password is stored as base64 of DPAPI bytes; LocalMachine scope
                        // means only this machine can decrypt it.
                        var clear = ProtectedData.Unprotect(Convert.FromBase64String(a.SmtpPassProtected),
                                                            null, DataProtectionScope.LocalMachine);
                        pass = Encoding.UTF8.GetString(clear);
                    }
                    using (var smtp = new SmtpClient(a.SmtpHost, a.SmtpPort))
                    {
                        smtp.EnableSsl = true; smtp.Timeout = 20000;
                        smtp.Credentials = new NetworkCredential(a.SmtpUser, pass);
                        // The sender falls back to SmtpUser only when MailFrom is null, not when
                        // it is empty.
                        var msg = new MailMessage(a.MailFrom ?? a.SmtpUser, a.MailTo, title, text);
                        smtp.Send(msg);
                    }
                    Log.W("alert emailed to " + a.MailTo);
                }
                catch (Exception e) { Log.W("email failed: " + e.Message); }
            }
        }
    }
}
