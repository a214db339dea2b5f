/*
 * Gives the query part of the current address, leading "?" included, or empty text when there is
 * none.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Fendetro.Reporter.App.Helpers
{
    public static class NavigationManagerExtensions
    {
        public static string QueryString(this NavigationManager navigationManager)
        {
            return new Uri(navigationManager.Uri).Query;
        }
    }
}
