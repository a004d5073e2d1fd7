/*
 * Holds a list of float lists that is given at construction.
 */
using System.Collections.Generic;

namespace MauiRouteApp.Views
{
    class PointLists
    {
        List<List<float>> list;
        public PointLists(List<List<float>> list)
        {
            this.list = list;
        }
    }
}
