/*
 * Creates an algorithm from a class name resolved case-insensitively inside the
 * Brabefen.ContentAnalysis.Algorithms namespace, returning null for blank names, unresolved types
 * or types that are not IAlgorithm.
 */
using System;
using Brabefen.ContentAnalysis.Common.Interfaces;

namespace Brabefen.ContentAnalysis.Algorithms
{
    public static class AlgorithmHelper
    {
        public static IAlgorithm GetAlgorithmObject(string className)
        {
            if (string.IsNullOrWhiteSpace(className))
                return null;

            var type = Type.GetType($"Brabefen.ContentAnalysis.Algorithms.{className}", false, true);

            if (type != null)
                return Activator.CreateInstance(type) as IAlgorithm;

            return null;
        }
    }
}
