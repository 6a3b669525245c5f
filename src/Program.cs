using System;

namespace alsaNex
{
   static class Program
   {
      [STAThread]
      static void Main(string[] args)
      {
      }
   }
}
