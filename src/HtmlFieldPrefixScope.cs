/*
 * Swaps the HTML field prefix on a TemplateInfo for the life of a using block and restores the
 * saved prefix on dispose.
 */
using System;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Sellerix.HtmlExtensions
{
    internal class HtmlFieldPrefixScope : IDisposable
    {
        private readonly TemplateInfo templateInfo;
        private readonly string previousHtmlFieldPrefix;

        public HtmlFieldPrefixScope(TemplateInfo templateInfo, string htmlFieldPrefix)
        {
            this.templateInfo = templateInfo;

            // Saved before it is overwritten; Dispose writes it back.
            previousHtmlFieldPrefix = templateInfo.HtmlFieldPrefix;
            templateInfo.HtmlFieldPrefix = htmlFieldPrefix;
        }

        public void Dispose()
        {
            templateInfo.HtmlFieldPrefix = previousHtmlFieldPrefix;
        }
    }
}
