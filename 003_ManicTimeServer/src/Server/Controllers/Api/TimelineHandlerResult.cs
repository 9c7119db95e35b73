using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>A timeline the user may access, with its owner and its environment.</summary>
public record TimelineHandlerResult(Timeline Timeline, ServerUser Owner, TimelineEnvironment TimelineEnvironment);
