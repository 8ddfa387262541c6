/*
 * Finds every concrete IMarkingStrategy type in the executing assembly by reflection, creates one
 * instance of each, and stores them in a static list that GetAllMarkings returns. LoadStrategies
 * must run first, or that list stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoadMarking.Core.Interfaces;
using System.Reflection;

namespace RoadMarking.Infrastructure.Factories
{
    public static class MarkingFactory
    {
        private static List<IMarkingStrategy> _strategies = new List<IMarkingStrategy>();

        public static void LoadStrategies()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var types = assembly.GetTypes();
            var interfaceType = typeof(IMarkingStrategy);

            // Each call replaces the whole list with fresh instances. A type without a public
            // parameterless constructor makes CreateInstance throw, and the previous list is then
            // kept.
            _strategies = types
                .Where(t => interfaceType.IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .Select(t => (IMarkingStrategy)Activator.CreateInstance(t))
                .ToList();
        }

        public static IEnumerable<IMarkingStrategy> GetAllMarkings()
        {
            return _strategies;
        }
    }
}
