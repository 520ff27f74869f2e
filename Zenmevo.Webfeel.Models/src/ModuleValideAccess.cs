/*
 * Turns two integer bit masks into a per-module permission set that serializes to JSON. The
 * constructor first decodes the valid-permissions mask. It then runs one of two helpers, which
 * write into private working properties, and finally copies those into the public Access object.
 * In the result, false means allowed but not granted, null means not applicable to the module, and
 * true means granted. Bits 0 to 4 stand for Read, Add, Update, Remove and Execute. The values 0
 * and 255 are handled as whole-mask special cases.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zenmevo.Webfeel.Models
{
    public class ModuleValideAccess
    {
        /// <summary>
        /// Public snapshot of the private flags, filled once at the end of the constructor. Later
        /// changes to the private properties do not reach it.
        /// </summary>
        public class Permissions
        {
            public bool? None { get; set; }
            public bool? Read { get; set; }
            public bool? Add { get; set; }
            public bool? Update { get; set; }
            public bool? Remove { get; set; }
            public bool? Execute { get; set; }
            public bool? Full { get; set; }
        }

        /// <summary>
        /// Working state shared by the helpers. Everything starts as false, and the helpers then
        /// change it to null or true.
        /// </summary>
        [JsonIgnore]
        private bool? None { get; set; } = false;
        [JsonIgnore]
        private bool? Read { get; set; } = false;
        [JsonIgnore]
        private bool? Add { get; set; } = false;
        [JsonIgnore]
        private bool? Update { get; set; } = false;
        [JsonIgnore]
        private bool? Remove { get; set; } = false;
        [JsonIgnore]
        private bool? Execute { get; set; } = false;
        [JsonIgnore]
        private bool? Full { get; set; } = false;
        public Permissions Access { get; set; }

        /// <summary>
        /// Both lists are least-significant-bit first, so index i is bit i. The constructor sets
        /// valideBinaryFlags before any helper runs, because both helpers read it.
        /// </summary>
        [JsonIgnore]
        private IEnumerable<int> accessBinaryFlags { get; set; }
        [JsonIgnore]
        private IEnumerable<int> valideBinaryFlags { get; set; }

        public string Description { get; set; }
        public int ID { get; set; }
        /// <summary>
        /// An access mask of -1 means the valid mask is applied on its own and no permission is
        /// switched on.
        /// </summary>
        public ModuleValideAccess(int accessIntFlag, int valideFlag, string moduleDescription, int id_module)
        {
            valideBinaryFlags = intToBinary(valideFlag);
            Description = moduleDescription;
            ID = id_module;
            if (accessIntFlag == -1)
            {
                GetValideFlags(valideFlag);
            }
            else
            {
                GetValideFlagsAndTurnOnFlags(accessIntFlag, valideFlag);
            }
            // This must run after the helper, because it copies whatever values the helper left.
            Access = new Permissions();
            Access.None = None;
            Access.Read = Read;
            Access.Add = Add;
            Access.Update = Update;
            Access.Remove = Remove;
            Access.Execute = Execute;
            Access.Full = Full;
        }

        /// <summary>
        /// The valid mask is applied first and the access mask second. An access bit therefore sets
        /// true even where the valid step set null. For example, valid 3 and access 1 give Read
        /// true, Add false, and Update, Remove, Execute and Full null.
        /// </summary>
        private void GetValideFlagsAndTurnOnFlags(int accessIntFlag, int valideFlag)
        {
            accessBinaryFlags = intToBinary(accessIntFlag);
            // A valid mask of 0 marks every permission except None as not applicable.
            if (valideFlag == 0)
            {
                if (accessIntFlag != 0)
                {
                    Console.WriteLine("Error");
                }
                Read = null;
                Add = null;
                Update = null;
                Remove = null;
                Execute = null;
                Full = null;
            }
            else if (valideFlag == 255)
            {
            }
            else
            {
                // For a partial valid mask, Full is never applicable. Bits at positions above 4
                // match no case and are ignored.
                Full = null;
                for (int i = 0; i < valideBinaryFlags.Count(); i++)
                {
                    if (valideBinaryFlags.ElementAt(i) == 0)
                    {
                        if (accessBinaryFlags.ElementAtOrDefault(i) == 1)
                        {
                            Console.WriteLine("Error");
                        }
                        switch (i)
                        {
                            case 0:
                                {
                                    Read = null;
                                    break;
                                }
                            case 1:
                                {
                                    Add = null;
                                    break;
                                }
                            case 2:
                                {
                                    Update = null;
                                    break;
                                }
                            case 3:
                                {
                                    Remove = null;
                                    break;
                                }
                            case 4:
                                {
                                    Execute = null;
                                    break;
                                }
                        }
                    }
                }
            }
            // An access of 0 sets only None and leaves the other values as the valid step left
            // them. An access of 255 sets only Full. Any other value sets true for each of bits 0
            // to 4. That reading never goes out of range, because intToBinary pads the list to at
            // least five digits.
            if (accessIntFlag == 0)
            {
                None = true;
            }
            else if (accessIntFlag == 255)
            {
                Full = true;
            }
            else
            {
                if (accessBinaryFlags.ElementAt(0) == 1)
                {
                    Read = true;
                }
                if (accessBinaryFlags.ElementAt(1) == 1)
                {
                    Add = true;
                }
                if (accessBinaryFlags.ElementAt(2) == 1)
                {
                    Update = true;
                }
                if (accessBinaryFlags.ElementAt(3) == 1)
                {
                    Remove = true;
                }
                if (accessBinaryFlags.ElementAt(4) == 1)
                {
                    Execute = true;
                }
            }
        }

        /// <summary>
        /// Same valid-mask handling as the first half of GetValideFlagsAndTurnOnFlags, with no
        /// access bits, so nothing becomes true.
        /// </summary>
        private void GetValideFlags(int valideFlag)
        {
            if (valideFlag == 0)
            {
                Read = null;
                Add = null;
                Update = null;
                Remove = null;
                Execute = null;
                Full = null;
            }
            else if (valideFlag == 255)
            {

            }
            else
            {
                Full = null;
                for (int i = 0; i < valideBinaryFlags.Count(); i++)
                {
                    if (valideBinaryFlags.ElementAt(i) == 0)
                    {
                        switch (i)
                        {
                            case 0:
                                {
                                    Read = null;
                                    break;
                                }
                            case 1:
                                {
                                    Add = null;
                                    break;
                                }
                            case 2:
                                {
                                    Update = null;
                                    break;
                                }
                            case 3:
                                {
                                    Remove = null;
                                    break;
                                }
                            case 4:
                                {
                                    Execute = null;
                                    break;
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the number to base-2 text and pads it to at least five digits. It maps each
        /// character to 0 or 1, then reverses the list so that index 0 is the lowest bit. For
        /// example, 5 gives "101", then "00101", then [1,0,1,0,0], so Read and Update are set. 255
        /// yields eight entries.
        /// </summary>
        private IEnumerable<int> intToBinary(int intflag) => Convert.ToString(intflag, 2).PadLeft(5, '0').Select(ch => ch - '0').ToArray().Reverse();
    }
}
