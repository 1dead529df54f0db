/*
 * Exposes the named values of one customisation row. Each property reads the base indexer with a
 * key from CallerMemberName() and casts with as, so a missing or differently typed value yields
 * null; the image property adds "|ImageSource" to its key.
 */
using RensaZa.Database;

namespace RensaZa.Model;

public class CustomisationDataRow : NorsavanDataRow
{
  public string Ueberschrift => this[CallerMemberName()] as string;

  public ImageSource HintergrundbildMobile => this[CallerMemberName()+"|ImageSource"] as ImageSource;

  public string Öffnungszeiten => this[CallerMemberName()] as string;

  public string EMail => this[CallerMemberName()] as string;

  public string SMS => this[CallerMemberName()] as string;

  public string Facebook => this[CallerMemberName()] as string;

  public string Anruf => this[CallerMemberName()] as string;

  public string Homepage => this[CallerMemberName()] as string;

  public string Instagram => this[CallerMemberName()] as string;

  public string FSStandortAdrOderGPS => this[CallerMemberName()] as string;

  public byte[] Checksum => this[CallerMemberName()] as byte[];
}
