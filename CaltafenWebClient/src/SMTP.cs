/*
 * Sends one mail synchronously. The untyped argument must be a string-keyed dictionary, which Mail
 * turns into settings. Address strings are parsed into the message's sender, recipient and reply
 * lists, and each attachment entry is loaded as a file. The SmtpClient then delivers the message
 * over the network with the supplied user and password.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;

namespace Caltafen.WebClient {
    public class SMTP {
        public static void SendMail(Object data) {

            if (data == null) throw new Exception("Los datos a enviar no pueden ser Nulos");
            if (!(data is IDictionary<string, Object>)) throw new Exception("Tipo de datos no esperado");

            Mail mail = new Mail((IDictionary<string, Object>)data);


            using SmtpClient SmtpServer = new SmtpClient(mail.Server);
            var credentials = new NetworkCredential(mail.User, mail.Password);

            using var msg = new MailMessage();

            msg.From = Mail.FirstAddress(mail.From);
            Mail.Addresses(Mail.ParseAddress(mail.To), msg.To);
            Mail.Addresses(Mail.ParseAddress(mail.CC), msg.CC);
            Mail.Addresses(Mail.ParseAddress(mail.CCO), msg.Bcc);
            Mail.Addresses(Mail.ParseAddress(mail.Repply), msg.ReplyToList);

            msg.Subject = mail.Subject;
            msg.Body = mail.Body;


            // A missing onlytext key leaves OnlyText false, so the body is sent as HTML by
            // default.
            msg.IsBodyHtml = !mail.OnlyText;
            
            if (mail.Attatchments != null) {
                foreach (var s in mail.Attatchments) {
                    // Each entry is opened as a file path by the Attachment constructor.
                    msg.Attachments.Add(new Attachment(s));
                }
                
            }


            SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
            // A port of 0 keeps the SmtpClient's default port.
            if (mail.Port > 0) SmtpServer.Port = mail.Port;
            // Only the exact lowercase value "ssl" turns on SSL; any other protocol value leaves
            // it off.
            switch (mail.Protocol) {
                case "ssl": SmtpServer.EnableSsl = true; break;
            }

            SmtpServer.Credentials = credentials;

            SmtpServer.Send(msg);

        }



    }

}
