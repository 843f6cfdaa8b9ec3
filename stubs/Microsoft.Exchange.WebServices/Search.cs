// Stand-in for the EWS Managed API and the Exchange server behind it (see README): folder searches.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class SearchFilter
    {
        internal abstract bool Matches(ServiceObject serviceObject);

        /// <summary>Matches an object whose property has a value equal to the given one.</summary>
        public sealed class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinitionBase m_objProperty;
            private readonly object m_objValue;

            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                m_objProperty = propertyDefinition;
                m_objValue = value;
            }

            internal override bool Matches(ServiceObject serviceObject)
            {
                object value;
                return serviceObject.TryGetProperty(m_objProperty, out value) && Equals(value, m_objValue);
            }
        }

        /// <summary>Matches an object that every filter of the collection matches (And is the only operator).</summary>
        public sealed class SearchFilterCollection : SearchFilter
        {
            private readonly SearchFilter[] m_arrFilters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                m_arrFilters = searchFilters;
            }

            internal override bool Matches(ServiceObject serviceObject)
            {
                return m_arrFilters.All(f => f.Matches(serviceObject));
            }
        }
    }

    /// <summary>One page of a folder search: at most PageSize folders, starting at Offset.</summary>
    public sealed class FolderView
    {
        public FolderView(int pageSize)
            : this(pageSize, 0)
        {
        }

        public FolderView(int pageSize, int offset)
        {
            PageSize = pageSize;
            Offset = offset;
        }

        internal int PageSize { get; }

        internal int Offset { get; }

        public PropertySet PropertySet { get; set; }

        public FolderTraversal Traversal { get; set; }
    }

    public sealed class FindFoldersResults : IEnumerable<Folder>
    {
        private readonly List<Folder> m_listFolders;

        internal FindFoldersResults(List<Folder> listFolders, bool bMoreAvailable)
        {
            m_listFolders = listFolders;
            MoreAvailable = bMoreAvailable;
        }

        public bool MoreAvailable { get; }

        public IEnumerator<Folder> GetEnumerator()
        {
            return m_listFolders.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
