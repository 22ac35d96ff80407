// 替身：灰燼開拓地本體（Unity 遊戲）。只印一行「遊戲已啟動」與工作資料夾，然後結束。
using System;
using System.IO;

static class Zalleren
{
    static void Main()
    {
        Console.WriteLine("Zalleren started in " + Directory.GetCurrentDirectory());
    }
}
