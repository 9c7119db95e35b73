/*
 * Carries the date a signed-in user's personal dashboard is built around, sent through the
 * mediator.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using System;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.SignedInUser)]
public record GetPersonalDashboardRequest(DateOnly Date) : IRequest<GetPersonalDashboardResponse>;
