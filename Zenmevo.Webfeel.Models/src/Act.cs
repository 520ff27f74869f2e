namespace Zenmevo.Webfeel.Models
{
    using System.Collections.Generic;
    using System.Xml.Linq;

    /// <summary>
    /// Clinical act; ActID and ActTypeID are mandatory, the rest optional.
    /// </summary>
    public class Act
    {
        /// <summary>
        /// Values are stored numerically, so changing them breaks existing records. CaseTask sits
        /// at 25 but case tasks may also carry Command (20).
        /// </summary>
        public enum ActMoodType
        {
            Fact = 10,
            Command = 20,
            Master = 30,
            Definition = 40,
            Intent = 50,
            CaseTask = 25, //TAREA DE CASO. Tambien se usa 20
            Postulacion = 60,
            History = 70
        }

        /// <summary>
        /// ActRels.RelTypeID: 2 links a new version to the act it replaces (ActRelsIO.UpdateRelation),
        /// 3 links a parent act to a component (ActRelsIO.InsertRelation's default).
        /// </summary>
        public enum Relationships
        {
            HistoryComponent = 2,
            ComponentOf = 3
        }

        /// <summary>
        /// Creates an act with a fresh GUID string id and both timestamps set to local now; the two
        /// Now calls can differ slightly.
        /// </summary>
        public static Act NewAct()
        {
            return new Act
            {
                ActID = System.Guid.NewGuid().ToString(),
                CreationDT = System.DateTime.Now,
                LastUpdateDT = System.DateTime.Now
            };
        }

        /// <summary>
        /// Builds on the parameterless factory so the id and timestamps are always set; mood
        /// defaults to Fact.
        /// </summary>
        public static Act NewAct(int ActTypeID, ActMoodType actMoodType = ActMoodType.Fact)
        {
            Act act = NewAct();
            act.ActTypeID = ActTypeID;
            act.ActMood = actMoodType;
            return act;
        }

        //IDENTIFICADOR DEL ACTO  - ES OBLIGATORIO
        public string ActID { get; set; }
        //TIPO DE ACTO - ES OBLIGATORIO
        public int ActTypeID { get; set; }
        public ActType ActType { get; set; }
        public ActMoodType ActMood { get; set; }
        public string ActConsolidatedXML { get; set; }
        public System.DateTime? ActDateFrom { get; set; }
        public System.DateTime? ActDateTo { get; set; }
        public System.DateTime CreationDT { get; set; }
        public System.DateTime LastUpdateDT { get; set; }
        public bool? ExternalAct { get; set; }
        public XDocument XMLData { get; set; }
        public string XSDPath { get; set; }
        /// <summary>
        /// Initialised to an empty list so callers can add participations without a null check.
        /// </summary>
        public List<Participation> Participation { get; set; } = new List<Participation>();
    }
}
