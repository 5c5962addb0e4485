/*
 * Immutable value pairing a broker id with its address, serialized with lowercase JSON names and
 * compared by value through == and Equals.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct ConnectionBroker
{
    public ConnectionBroker(string id, string address)
    {
        Id      = id;
        Address = address;
    }
    
    [JsonPropertyName("id")]
    public string Id { get; }
    
    [JsonPropertyName("address")]
    public string Address { get; }

    public override string ToString()
    {
        return $"Id: {Id}, Address: {Address}";
    }

    private bool Equals(ConnectionBroker other)
    {
        return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
        return obj is ConnectionBroker other && Equals(other);
    }

    /// <summary>
    /// Combines Address, then Id, with the factor 397, treating null as 0; with both null the hash
    /// is 0, and equal brokers always hash alike because Equals compares the same two strings.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            return hashCode;
        }
    }

    public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
    {
        return !left.Equals(right);
    }
}
