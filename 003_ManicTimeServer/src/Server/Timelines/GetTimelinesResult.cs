using System.Collections.ObjectModel;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Timelines with the environments and users they name.</summary>
public record GetTimelinesResult(Timeline[] Timelines, TimelineEnvironment[] TimelineEnvironments, ReadOnlyDictionary<int, ServerUser> Users);
