/*
 * Nests the Signer enum, with values Seller and Buyer, inside SignerEnum.
 */
namespace com.evtaro.einvoice.core.Models
{
    public class SignerEnum
    {
        public SignerEnum() { }

        public enum Signer
        {
            Seller,
            Buyer
        }
    }
}
