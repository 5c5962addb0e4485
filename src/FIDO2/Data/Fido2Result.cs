namespace Shared.FIDO2.Data
{
    public class Fido2Result
    {
        public string? Result { get; set; }

        public Fido2Error ErrorCode { get; set; }
    }
}
