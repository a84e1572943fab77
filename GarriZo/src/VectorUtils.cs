/*
 * Splits a vector into the unsigned length along a reference direction and the length of the
 * perpendicular remainder.
 */
using Rhino.Geometry;
using System;

namespace GarriZo
{
    public static class VectorUtils
    {
        public static void ProjectOntoAxis(Vector3d testVector, Vector3d referenceVector, out double axisAmplitude, out double perpAmplitude)
        {
            //https://stackoverflow.com/questions/23317028/decompose-vector-into-vector-components

            if (!referenceVector.Unitize())
            {
                // A zero reference cannot be unitized, so everything counts as perpendicular.
                axisAmplitude = 0;
                perpAmplitude = testVector.Length;
                return;
            }

            // Example: test (3,4,0) with reference (2,0,0) gives axis 3, remainder (0,4,0) and
            // perp 4.
            axisAmplitude = testVector * referenceVector; // * are dot products of vectors
            Vector3d axisVector = referenceVector * axisAmplitude; // scale operation
            Vector3d perpvector = testVector - axisVector; // vector difference
            perpAmplitude = perpvector.Length;

            // Opposite directions give equal amplitudes.
            axisAmplitude = Math.Abs(axisAmplitude);
            perpAmplitude = Math.Abs(perpAmplitude);
        }
    }
}
