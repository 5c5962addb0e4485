/*
 * Immutable gateway description with id, address, protocol and weight, serialized with lowercase
 * JSON names and compared by value over all four members.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct Gateway
{
    public Gateway(string id, string address, string protocol, int weight)
    {
        Id = id;
        Address = address;
        Protocol = protocol;
        Weight = weight;
    }

    [JsonPropertyName("id")]
    public string Id { get; }
    
    [JsonPropertyName("address")]
    public string Address { get; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; }

    [JsonPropertyName("weight")]
    public int Weight { get; }

    public override string ToString() => $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";


    /// <summary>
    /// The cheap Weight comparison runs first, and the static string.Equals calls compare ordinally
    /// and accept nulls.
    /// </summary>
    private bool Equals(Gateway other)
    {
        return Weight == other.Weight && string.Equals(Protocol, other.Protocol) &&
               string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
        return obj is Gateway other && Equals(other);
    }

    /// <summary>
    /// Starts from Weight and folds in Protocol, Address and Id with the factor 397, counting null
    /// as 0, while unchecked lets it wrap. Example: Weight 1 with all strings null gives 397, then
    /// 157609, then 62570773.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol    != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address     != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id          != null ? Id.GetHashCode() : 0);
            return hashCode;
        }
    }

    public static bool operator ==(Gateway left, Gateway right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Gateway left, Gateway right)
    {
        return !left.Equals(right);
    }
}
