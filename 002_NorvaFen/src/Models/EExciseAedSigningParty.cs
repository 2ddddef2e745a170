/*
 * Names the signing party as Sender, Recipient or Custodian; Sender is the default.
 */
namespace NorvaFen.Models
{
    public enum EExciseAedSigningParty
    {
        Sender = 0,
        Recipient = 1,
        Custodian = 2
    }
}
