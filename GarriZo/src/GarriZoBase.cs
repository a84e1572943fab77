using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Newtonsoft.Json;

namespace GarriZo
{

    // 모든 요소의 공통 속성을 정의합니다.
    public abstract class GarriZoBase
    {
        /// <summary>
        /// Virtual so derived elements can supply or validate their own names; the base stores
        /// whatever is assigned.
        /// </summary>
        public virtual string Name { get; set; }
        
        /// <summary>
        /// 모든 하위 Massing의 Breps를 반환합니다.
        /// </summary>
        public virtual List<GeometryBase> GetAllSubMassingBreps()
        {
            return new List<GeometryBase>();
        }

        // Event that fires when HasIssue property changes
        public event EventHandler<bool> IssueStatusChanged;

        // Backing field for IssueStatus - default to false (no issue)
        private bool _hasIssue { get; set; } 
        
        // Publicly readable property; only derived classes can set it
        public virtual bool HasIssue
        {
            get { return _hasIssue; }
            protected set { SetHasIssueInternal(value); }
        }
        
        /// <summary>
        /// Returns true only when the value actually changed, and raises IssueStatusChanged only
        /// then, so repeated sets of the same value notify nobody.
        /// </summary>
        protected bool SetHasIssueInternal(bool value)
        {
            if(_hasIssue == value)
            {
                return false;
            }
            _hasIssue = value;
            // Handlers run synchronously after the field is updated, so a handler reading HasIssue
            // sees the new value.
            IssueStatusChanged?.Invoke(this, _hasIssue);
            return true;
        }

        protected void ClearIssueStatusSubscriptions()
        {
            // Drops every subscriber at once; later changes raise no event until handlers attach
            // again.
            IssueStatusChanged = null;
        }

        public bool IsVisible { get; set; } = true; 

        protected GarriZoBase()
        {
            // Initialize backing field to false by default - let derived classes set their own defaults
            _hasIssue = false;
        }
    }
} 
