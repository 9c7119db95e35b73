/*
 * Turns an exception into display text: a UserDisplayException yields the translation of its key,
 * and any other exception yields its own Message.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        var exceptionType = exception.GetType();
        // The exact type comparison means exceptions derived from UserDisplayException skip
        // translation and return their raw Message.
        if (exceptionType == typeof(UserDisplayException))
        {
            return exception is UserDisplayException e ? translation.Mapper.GetValueOrDefault(e.TranslationKey) : translation.Mapper.GetValueOrDefault("somethingWentWrong");
        }

        return exception.Message;
    }
}
