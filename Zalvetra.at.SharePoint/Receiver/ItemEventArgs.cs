using System.Collections.Generic;

using Microsoft.SharePoint;

using Zalvetra.at.SharePoint.Repositories;
using Zalvetra.at.SharePoint.Entities;

namespace Zalvetra.at.SharePoint.Receiver
{
    public class ItemEventArgs
    {
        private IEntity _entity;
        private IListRepository _repository;
        private Dictionary<string, object> _changedValues;
        private SPWeb _web;
        private SPItemEventProperties _eventProperties;

        #region Public Properties
        /// <summary>
        /// The Entity to perform the operation on
        /// </summary>
        public IEntity Entity
        {
            get { return _entity; }
        }

        /// <summary>
        /// A SPListRepository initialized with the List and Web of the entity
        /// </summary>
        public IListRepository Repository 
        {
            get
            {
                if (_repository == null)
                {
                    // Created on first access from the entity's list id and this web. Entity.List
                    // must be set, or this throws NullReferenceException.
                    _repository = new ListRepository(Entity.List.ID, this.Web);
                }

                return _repository;
            }
        }

        /// <summary>
        /// A Dictionary<string, object> having all values that were changed
        /// </summary>
        public Dictionary<string, object> ChangedValues { get { return _changedValues; } }

        public SPWeb Web { get { return _web; } }

        public bool DoUpdate { get; set; }
        public bool EnableEvents { get; set; }

        public bool Cancel { get; set; }
        public string CancelErrorMessage { get; set; }

        public SPItemEventProperties EventProperties { get { return _eventProperties; } }
        #endregion 

        #region Constructors

        /// <summary>
        /// Creates a new ItemEventArgs Instance
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="changedValues"></param>
        /// <param name="web"></param>
        public ItemEventArgs(IEntity entity, Dictionary<string, object> changedValues, SPWeb web, SPItemEventProperties eventProperties)
        {
            _web = web;
            _entity = entity;
            // The dictionary reference is stored, not copied, so later changes by either side are
            // visible to both.
            _changedValues = changedValues;
            _eventProperties = eventProperties;

            // Updating is the default; a handler must set DoUpdate to false to skip it.
            // EnableEvents and Cancel start false.
            DoUpdate = true;
        }

        #endregion
    }
}
