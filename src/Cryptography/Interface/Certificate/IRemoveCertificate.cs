/*
 * Contract for deleting a stored certificate identified by its alias string.
 */
namespace Shared.Cryptography.Interface.Certificate
{
    public interface IRemoveCertificate
    {
        void RemoveCertificate(string alias);
    }
}
