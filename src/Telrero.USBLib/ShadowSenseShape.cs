/*
 * Describes a detected shape through public fields: its id, ShapeType, vertex count, size,
 * diagonal, vertex points and a touch point. Clone builds a copy with its own vertex list.
 * ToString renders the main fields and every vertex. Only Type is marked as a DataMember.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.Serialization;
using Telrero.USBLib;

namespace Telrero.USBLib
{
    [DataContract]
    public class ShadowSenseShape
    {
        [DataMember]
        public ShapeType Type;

        public int Id;

        public int VertexCount;

        public int Width;

        public int Height;

        public int Diagonal;

        public List<Point> Vertices;

        public Point TouchPoint;

        public ShadowSenseShape(int id, ShapeType type, int count, int width, int height, int diagonal, List<Point> points, Point touchpoint)
        {
            
            Id = id;
            
            Type = type;
            
            VertexCount = count;
            
            Width = width;
            
            Height = height;

            Vertices = points;

            TouchPoint = touchpoint;

            Diagonal = diagonal;
        }

        public ShadowSenseShape()
        {
        }

        /// <summary>
        /// Copies each Point into a new list, so edits to the copy's list leave this shape
        /// untouched. It needs a non-null Vertices; after the parameterless constructor, Vertices
        /// stays null until set.
        /// </summary>
        public ShadowSenseShape Clone()
        {
            return new ShadowSenseShape
            {
                Id = this.Id,
                Type = this.Type,
                VertexCount = this.VertexCount,
                Width = this.Width,
                Height = this.Height,
                Diagonal = this.Diagonal,
                TouchPoint = this.TouchPoint,
                Vertices = this.Vertices.ConvertAll<Point>(point => new Point(point.X, point.Y))
            };
        }

        public override string ToString()
        {
            string points = string.Empty;
            foreach (Point point in this.Vertices)
            {
                points += string.Format(" Vertex:  X: {0} Y:{1}", point.X, point.Y);
            }     
            // VertexCount is printed as stored, not counted from Vertices, so the two can
            // disagree; Diagonal and TouchPoint are not shown, and a null Vertices makes the loop
            // above throw.
            return string.Format("Shape ID={0} Vertices:{1} Width={2} Height={3} Type={4} {5}", Id, VertexCount, Width, Height, Type, points);
        }

    }
}
