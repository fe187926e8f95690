// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.IO;
using System.Net.Mail;

namespace CY.Veri;

/// <summary>E-mail. No mail server here: each message is built with System.Net.Mail and written as an .eml file
/// into the outbox folder Klasor/giden.</summary>
public sealed class Posta(Uygulama app)
{
    public PostaSonucu Gonder(IEnumerable<string> alicilar, string konu, string htmlGovde, string kategori)
    {
        try
        {
            using var ileti = new MailMessage { Subject = konu, Body = htmlGovde, IsBodyHtml = true, BodyEncoding = System.Text.Encoding.UTF8,
                From = new MailAddress(app.Ayar("posta_gonderen") ?? "bildirim@sitedefter.local", app.Ayar("firma_adi")) };
            foreach (var a in alicilar.Where(a => !string.IsNullOrWhiteSpace(a))) ileti.To.Add(new MailAddress(a.Trim()));
            if (ileti.To.Count == 0) return new PostaSonucu(false, "Alıcı adresi yok.", "gönderilmedi");
            ileti.Headers.Add("X-Kategori", kategori);
            var klasor = Directory.CreateDirectory(Path.Combine(app.Klasor, "giden")).FullName;
            using var istemci = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = klasor };
            istemci.Send(ileti);
            return new PostaSonucu(true, null, "giden kutusuna yazıldı");
        }
        catch (Exception e) when (e is FormatException or SmtpException or IOException)
        {
            return new PostaSonucu(false, e.Message, "gönderilemedi");
        }
    }
}
