/*
 * Typed row for a message whose properties read same-named columns, with timestamps converted
 * through the "|DateTime" suffix. Derived properties choose colors, the margin and the attachment
 * hints in the UI from which timestamps and counts are set.
 */
using RensaZa.Database;
using Microsoft.Maui.Graphics;

namespace RensaZa.Model;

public class MessageDataRow : NorsavanDataRow
{
    public DokumentDataRow _FirstAttachment;
    public string Text => this[CallerMemberName()] as string;
    public DateTime? KDGesendet => this[CallerMemberName() + "|DateTime"] as DateTime?;

    public DateTime? KDAngezeigt => this[CallerMemberName() + "|DateTime"] as DateTime?;
    public DateTime? FSGelesen => this[CallerMemberName() + "|DateTime"] as DateTime?;
    public DateTime? FSEmpfangen => this[CallerMemberName() + "|DateTime"] as DateTime?;
    public DateTime? Timestamp => this[CallerMemberName() + "|DateTime"] as DateTime?;

    public string TimestampText => Timestamp?.ToString("ddd. dd.MM.yyyy HH:mm") ?? "";

    public Color TimestampTextColor =>
        KDGesendet is not null ? Colors.DarkGray : Colors.LightGray;

    /// <summary>
    /// For a sent message (KDGesendet set): light gray until FSEmpfangen is set, then pink until
    /// FSGelesen is set, then green. Otherwise white once KDAngezeigt is set, else sky blue.
    /// </summary>
    public Color BackgroundColor
    {
        get
        {
            if (KDGesendet is not null)
            {
                return FSEmpfangen switch
                {
                    not null => FSGelesen switch {
                        not null => Colors.LightGreen,
                        _ => Colors.LightPink,
                        },
                    _ => Colors.LightGray,
                    };
            }

            return KDAngezeigt is not null ? Colors.White : Colors.LightSkyBlue;
        }
    }

    /// <summary>
    /// Sent messages are indented 48 on the left, the others 48 on the right.
    /// </summary>
    public Thickness Margin =>
        KDGesendet is not null ? new Thickness(48, 0, 0, 0) : new Thickness(0, 0, 48, 0);

    public long? Anz => this[CallerMemberName()] as long?;

    public DokumentDataRow FirstAttachment
    { 
        get { return _FirstAttachment; }
        set
        {
            _FirstAttachment = value;
            // Notifies bindings because the attachment is assigned after the row has been loaded.
            OnPropertyChanged(nameof(FirstAttachment));
        }
    }
    
    /// <summary>
    /// A null Anz compares as false, so no attachment is shown.
    /// </summary>
    public bool FirstAttachmentVisible => Anz > 0;

    /// <summary>
    /// Example: Anz 3 gives " + 2"; with Anz null, 0 or 1 the result is null.
    /// </summary>
    public string PlusAnz => Anz > 1 ? " + " + (Anz - 1) : null;
    public bool PlusAnzVisible => Anz > 1;
}
