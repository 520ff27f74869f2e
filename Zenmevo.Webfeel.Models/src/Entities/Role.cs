/*
 * Describes a security role: its id, description, schema strings, and permission data in XML and
 * JSON form. On the first read of Accesses, each Access element in XmlData becomes an entry in a
 * per-module access map, which GetAccess and HasAccess then query. The map is built only once, so
 * XmlData must be set before anything reads Accesses. Later changes to XmlData never reach the
 * map. JsonData and Access mirror a JSON permission layout with nullable flags.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using Modules = Zenmevo.Webfeel.Models.Modules;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Entities
{
	public class Role
	{
		public Role() { }

		public Role(Enums.Roles role)
		{
			RoleID = (int)role;
			Description = role.ToString();
		}

		/// <summary>
		/// Casts the int to the enum without checking its range. A value that is not a named member
		/// leaves Description holding the number's text.
		/// </summary>
		public Role(int roleID) : this((Enums.Roles)roleID) { }


		public int RoleID { get; set; }
		public string Description { get; set; }
		public string RoleSchema { get; set; }
		public string RoleSchemaLoc { get; set; }
		public XDocument XmlData { get; set; }
		public XElement XmlDataParsed { get; set; }
		public List<ModuleValideAccess> Permissions{ get; set; }
		public List<JsonData> JSONData { get; set; }

		public class JsonData
		{
			public Access Access { get; set; }
			public string Description { get; set; }
			public int ID { get; set; }
		}

		public class Access
		{
			// ReSharper disable once InconsistentNaming
			public bool? None { get; set; }
			public bool? Read { get; set; }
			public bool? Add { get; set; }
			public bool? Update { get; set; }
			public bool? Remove { get; set; }
			public bool? Execute { get; set; }
			public bool? Full { get; set; }
		}

		/// <summary>
		/// The lock is static, so building the map for any Role blocks building it for every other
		/// Role.
		/// </summary>
		static readonly object _accesesSyncRoot = new object();
		
		[JsonIgnore]
		Dictionary<Modules.WebfeelModule, RoleAccess> _accesses;

		[JsonIgnore]
		public Dictionary<Modules.WebfeelModule, RoleAccess> Accesses
		{
			get
			{
				// Double-checked lock: the map is built inside the lock and published only when
				// complete. Concurrent first readers therefore never see a partial dictionary.
				if (_accesses == null)
				{
					lock (_accesesSyncRoot)
					{
						if (_accesses == null)
						{
							var accesses = new Dictionary<Modules.WebfeelModule, RoleAccess>();
							if (XmlData != null)
							{
								foreach (var access in XmlData.Descendants("Access"))
								{
									// A missing or non-numeric id_module or v_access attribute
									// throws here, and _accesses then stays null.
									var module = (Modules.WebfeelModule)int.Parse(access.Attribute("id_module").Value);
									var accessValue = (Modules.AccessTypes)int.Parse(access.Attribute("v_access").Value);
									// Dictionary.Add throws when two Access elements name the same
									// module.
									accesses.Add(module, new RoleAccess
									{
										Access = accessValue,
										Module = module
									});
								}
							}
							_accesses = accesses;
						}
					}
				}

				return _accesses;
			}
		}

		public Modules.AccessTypes GetAccess(Modules.WebfeelModule module)
		{
			// A module absent from the map reads as AccessTypes.None.
			if (Accesses.TryGetValue(module, out var roleAccess))
				return roleAccess.Access;
			else
				return Modules.AccessTypes.None;
		}

		public bool HasAccess(Modules.WebfeelModule module, Modules.AccessTypes accessType)
		{
			// Returns true only when every bit of accessType is set in the stored value. A module
			// absent from the map is always false.
			if (Accesses.TryGetValue(module, out var roleAccess))
				return roleAccess.Access.HasFlag(accessType);
			else
				return false;
		}
	}

	public class RoleAccess
	{
		public Modules.WebfeelModule Module { get; set; }
		public Modules.AccessTypes Access { get; set; }
	}
}
