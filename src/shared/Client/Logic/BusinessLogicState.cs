/*
 * Defines the three states of BusinessLogic. Each state's ProcessAsync calls back into the logic,
 * and IsValidTransition decides which switch it accepts. Idle accepts any switch and does no work,
 * setup accepts only profile, and profile accepts only setup.
 */
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class BusinessLogicState : InternalState<BusinessLogic>
{
    protected BusinessLogicState(BusinessLogic logic) : base(logic)
    {
    }
}

#region Idle

class IdleState : BusinessLogicState
{
    public IdleState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // Because idle accepts any target, the first switch out of idle always succeeds.
        return true;
    }

    public override Task ProcessAsync(Time currentTime)
    {
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return "idle";
    }
}

#endregion // Idle

#region Setup

class SetupState : BusinessLogicState
{
    public SetupState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // Only the setup-to-profile switch is accepted here. For example, a SetupState queued
        // while already in setup is refused and then dropped.
        return newState is ProfileState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSetupAsync(currentTime);
    }

    public override string ToString()
    {
        return "setup";
    }
}

#endregion // Setup

#region Profile

class ProfileState : BusinessLogicState
{
    public ProfileState(BusinessLogic businessLogic) : base(businessLogic)
    {
    }

    protected override bool IsValidTransition(IInternalState newState)
    {
        // The only way out of profile is back to setup.
        return newState is SetupState;
    }

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessProfileAsync(currentTime);
    }

    public override string ToString()
    {
        return "profile";
    }
}

#endregion // Profile
