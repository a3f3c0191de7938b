using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace CALDAFEN.MouseEffects.UI;

public partial class UpdateConfirmWindow : Window
{
    /// <summary>
    /// Set to true only by OK. Callers can read it after the dialog closes instead of checking
    /// DialogResult.
    /// </summary>
    public bool InstallRequested { get; private set; }

    public UpdateConfirmWindow(string version, string notes, Window? owner = null)
    {
        InitializeComponent();
        Owner = owner;

        // Заголовок
        VersionText.Text = "Доступна версия " + version;

        // - если notes уже содержит <html>/<h1>/<p>, считаем HTML и выводим как есть (без HTML-кодирования)
        // - если это plain text, кодируем его как HTML (чтобы < > & не сломали разметку)
        string html;
        // Anything starting with "<" after leading whitespace counts as markup, so notes like
        // "<b>fixes</b>" pass through unencoded.
        if (notes.TrimStart().StartsWith("<"))
        {
            html = notes;
        }
        else
        {
            html = "<pre>" + WebUtility.HtmlEncode(notes) + "</pre>";
        }

        // Обёртка для корректного отображения (если это не полный HTML)
        if (!html.TrimStart().StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            // Fragments and encoded text get a UTF-8 head and a styled body, so non-ASCII text
            // decodes and the font applies.
            html = "<html><head><meta charset=\"utf-8\"></head><body style=\"font-family:Segoe UI,Arial; color:#222\">" + html + "</body></html>";
        }

        NotesBrowser.NavigateToString(html);
    }


    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        InstallRequested = true;
        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        InstallRequested = false;
        DialogResult = false;
        Close();
    }
}
