/*
 * Holds one floating item's position, velocity, icon and stack, and starts each new item moving at
 * a random velocity.
 */
using System;

namespace balls {
    class Floating {
        public float x;
        public float y;
        public float dx;
        public float dy;

        public Icon icon;
        public Stack stack;
        public Boolean keep = true;
        private static Random r = new Random();

        public Floating(int x, int y, Icon icon, Stack stack) {
            this.x = x;
            this.y = y;
            this.icon = icon;
            dx = 1;
            dy = 1;
            // Next(30) returns 0 to 29, so each velocity component ranges from -15 to 14.
            dx = r.Next(30) - 15;
            dy = r.Next(30) - 15;
            this.stack = stack; 
        }
    }
}
