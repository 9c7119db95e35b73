/*
 * Turns an exception into display text: a UserDisplayException yields its translation key looked
 * up in the translation mapper, and any other exception yields its own Message.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        // This compares the exact type, so a subclass of UserDisplayException falls through to its
        // raw Message.
        if (exception.GetType() != typeof(UserDisplayException))
            return exception.Message;
        
        return exception is UserDisplayException exceptionExtension
            ? translation.Mapper.GetValueOrDefault(exceptionExtension.TranslationKey)
            : translation.Mapper.GetValueOrDefault("somethingWentWrong");
    }
}
