/*
 * Gives the tests a small set of types to reflect over: an abstract base, a Square with overloads,
 * fields, properties, events, a nested class and a ToolboxBitmap, and a Licensed class whose
 * constructor demands a licence.
 */
using System;
using System.ComponentModel;
using System.Drawing;

// Classes that the tests reach through the function table.
namespace Shapes
{
    public abstract class Shape
    {
        public abstract double Area();
    }

    [ToolboxBitmap(typeof(Square), "Square.bmp")]
    public class Square : Shape, IComparable
    {
        public static int Count;
        public readonly string Name = "square";

        public Square() { }
        public Square(double side) { Side = side; }

        public double Side { get; set; }
        public int Id { get; }

        public event EventHandler Changed;
        public static event EventHandler Created;

        public override double Area() => Side * Side;
        public double Area(double scale) => Area() * scale;
        public static Square Unit() => new Square(1);
        public int CompareTo(object other) => Side.CompareTo(((Square)other).Side);
        /// <summary>
        /// Exchanges Side with the ref argument, so the caller gets the old side back.
        /// </summary>
        public void Swap(ref double side) { double old = Side; Side = side; side = old; }
        public void Fail() => throw new InvalidOperationException("square failed");
        public void OnChanged(EventArgs e) => Changed?.Invoke(this, e);

        public class Corner { }
    }

    [LicenseProvider(typeof(LicFileLicenseProvider))]
    public class Licensed
    {
        /// <summary>
        /// Validate throws unless a licence is granted, and the licence it returns is disposed at
        /// once.
        /// </summary>
        public Licensed() { LicenseManager.Validate(typeof(Licensed), this).Dispose(); }
    }
}
