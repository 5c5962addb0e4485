/*
 * Enumerates whether the logic layer is working or idle.
 */
namespace Shared.Client.Logic;

public enum LogicStatus
{
    Working,
    Idle
}
