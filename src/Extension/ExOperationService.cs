/*
 * Extends the Front API operation service so the plugin can obtain credentials by authenticating
 * with its own PIN; a failed authentication is logged as a warning and rethrown to the caller.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.Plugin.Delivery.Extension
{
    public static class ExOperationService
    {
        private const string Pin = "<PLUGIN_USER_PIN>";

        /// <summary>
        /// Входит в учетную записать, зарегистрированную для плагина
        /// </summary>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));

            try
            {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                // The bare throw keeps the original AuthenticationException and its stack trace,
                // so callers still see the authentication failure.
                throw;
            }
        }

    }
}
