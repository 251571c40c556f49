/*
 * Keeps a named group of IFC referents on one alignment sorted by raw station. Callers can look a
 * referent up by station within a tolerance, and the same order is kept in a single nesting
 * relationship that is created on the first insert.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;

namespace Civil3D_IFC.Exporter
{
    class GroupedReferents
    {
        internal string mGroupName { get; private set; } = "";
        private IfcAlignment mAlignment;
        /// <summary>
        /// Kept in ascending raw-station order by InsertReferent; a referent with the same station
        /// as an existing one goes after it.
        /// </summary>
        private List<Tuple<double, IfcReferent>> mSortedReferents = new List<Tuple<double, IfcReferent>>();
        private IfcRelNests ?mReferentsNestedBy;
        internal GroupedReferents(string groupName, IfcAlignment alignment)
        {
            mGroupName = groupName;
            mAlignment = alignment;
        }

        /// <summary>
        /// Scans the list in order and returns the first referent whose station lies strictly
        /// within tol. With stations 10 and 10.4 and tol 0.5, a lookup at 10.2 returns the one at
        /// 10.
        /// </summary>
        internal IfcReferent ?FindReferent(double rawStation, double tol)
        {
            //A hit requires the rawStation to match to within the passed tolerance
            foreach (var referent in mSortedReferents)
            {
                if (Math.Abs(rawStation - referent.Item1) < tol)
                    return referent.Item2;
            }

            return null;
        }
        internal void InsertReferent(double rawStation, IfcReferent referent, double tol)
        {
            Tuple<double, IfcReferent> newItem = new(rawStation, referent);

            // The index is the position of the first entry with a larger station, so inserting 15
            // among 10 and 20 gives 1.
            int index = 0;
            foreach (var item in mSortedReferents)
            {
                if (item.Item1 > rawStation) 
                    break;
                index++;
            }

            // The nest is created on the first insert with that referent, so only later referents
            // are inserted by index, which keeps its order in step with the sorted list.
            if (mReferentsNestedBy == null)
            {
                mReferentsNestedBy = new IfcRelNests(mAlignment, referent) { Name = mGroupName };
            }
            else
            {
                mReferentsNestedBy.RelatedObjects.Insert(index, referent); 
            }
            mSortedReferents.Insert(index, newItem);            
        }
    }
}
