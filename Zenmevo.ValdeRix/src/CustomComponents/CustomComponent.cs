/*
 * Picks the custom-components factory for a company. Company IDs found in a fixed set get a
 * factory type loaded by name at run time. Every other ID gets NoCustomComponent, whose rules do
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.CustomComponents
{
    public static class CustomComponent
    {
        private static readonly HashSet<string> empresasWelreTro = new HashSet<string>
        {
            "1E2082FA-8EB5-4984-9EB1-6FA318F59667",
            "57879DFE-591D-4D52-8E9C-7D82202FB8FF",
            "D47280E2-4C1F-463E-ADC9-87F350910BBF",
        };

        public static ICustomComponentsFactory GetFactory(string empresaID)
        {
            string factoryTypeName = null;

            // The lookup uses the set's default ordinal comparer. A differently cased ID or a null
            // ID is therefore not matched and falls back to NoCustomComponent.
            if (empresasWelreTro.Contains(empresaID))
                factoryTypeName = "Zenmevo.ValdeRix.CustomComponents.WelreTro.WelreTroCustomComponentFactory, ExternalIO_WelreTro";

            if (!string.IsNullOrWhiteSpace(factoryTypeName))
                return Activator.CreateInstance(Type.GetType(factoryTypeName, true, true)) as ICustomComponentsFactory;
            else
                return new NoCustomComponent();
        }
    }
}
