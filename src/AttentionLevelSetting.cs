/*
 * Enumerates the Show option and three attention levels, Low to High.
 */
namespace Shared.Client.App;

public enum AttentionLevelSetting
{
    Show,
    Low,
    Medium,
    High
}
