/*
 * Builds module access entries either from the module catalog alone or from stored XML whose
 * entries are matched against that catalog. The catalog must be assigned before either builder
 * runs, because both read it.
 */
using static Zenmevo.Webfeel.Models.Modules;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class XMLModuleModel
    {
        public List<ModuleValideAccess> ModulesValideAccesses;
        private List<ModuleAccessList> ModuleAccessList;

        /// <summary>
        /// With null XML, the list is built from the full catalog whatever the value of
        /// onlyValideAccesses.
        /// </summary>
        public XMLModuleModel(XElement XMLModuleModelFromDB, List<ModuleAccessList> moduleAccessList, bool onlyValideAccesses)
        {
            ModulesValideAccesses = new List<ModuleValideAccess>();

            this.ModuleAccessList = moduleAccessList;

            if (XMLModuleModelFromDB == null)
            {
                if (onlyValideAccesses)
                {
                    GetAllValideModuleAccesses();
                    return;
                }

                GetAllValideModuleAccesses();
                return;
            }

            GetValideAndActiveModulesAccesses(XMLModuleModelFromDB);
        }

        private void GetValideAndActiveModulesAccesses(XElement XMLModuleModelFromDB)
        {
            var modulesAccesses = XMLModuleModelFromDB.Elements();

            // Reads attributes by position, not by name: the first is the module ID and the second
            // is the access value, so reordering them in the XML changes the result.
            for (int i = 0; i < modulesAccesses.Count(); i++)
            {
                var attrValue = modulesAccesses.ElementAt(i).FirstAttribute.Value;
                // A non-numeric access value or module ID makes int.Parse or short.Parse throw.
                var accessValue = int.Parse(modulesAccesses.ElementAt(i).FirstAttribute.NextAttribute.Value);
                ModuleAccessList module = GetModuleFromList(attrValue);
                var moduleAccess = new ModuleValideAccess(accessValue, module.Access, module.Description, short.Parse(attrValue));
                ModulesValideAccesses.Add(moduleAccess);
            }
        }

        private void GetAllValideModuleAccesses()
        {
            foreach (ModuleAccessList module in this.ModuleAccessList)
            {
                // Catalog entries get -1 as the access value, so a catalog of four modules yields
                // four entries, each with -1.
                var moduleAccess = new ModuleValideAccess(-1, module.Access, module.Description, module.ID);
                ModulesValideAccesses.Add(moduleAccess);
            }
        }

        private ModuleAccessList GetModuleFromList(string moduleID)
        {
            // Matches on the text form of the catalog ID, so the attribute must be written exactly
            // as that text.
            return ModuleAccessList.Find(module => module.ID.ToString() == moduleID);
        }
        
    }
}
