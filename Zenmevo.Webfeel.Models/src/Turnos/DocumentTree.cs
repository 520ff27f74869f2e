/*
 * Models a document tree in which each node is an act with its type, mood, dates, professional and
 * category, and holds its child nodes. A paged wrapper returns one page of root nodes along with
 * the total count.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class DocumentTreeNode
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public string ActTypeDesc { get; set; }
        public int ActMood { get; set; } = 0;
        public DateTime? ActDateFrom { get; set; }
        public DateTime LastUpdateDT { get; set; }
        public string Profesional { get; set; }
        public string Categoria { get; set; }
        /// <summary>
        /// Starts as an empty list, so tree walks can enumerate children without a null check.
        /// </summary>
        public List<DocumentTreeNode> Hijos { get; set; } = new List<DocumentTreeNode>();
        public string ActTypePathJson { get; set; }
        public int? RendererType { get; set; }
    }

    public class DocumentTreePagedResult
    {
        public List<DocumentTreeNode> Items { get; set; }
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Page is 1-based here too: Total 10 with PageSize 10 gives false on page 1.
        /// </summary>
        public bool HasMore => Page * PageSize < Total;
    }
}
