// Stand-in for the PascalABC.NET runtime (namespace PABCSystem), which no package registry serves:
// only the members that src/Program.cs calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace PABCSystem
{
    public static class PABCSystem
    {
        public static bool IsConsoleApplication = true;                                 //Признак консольного приложения
        public static Dictionary<string, object> __CONFIG__ = new Dictionary<string, object>(); //Настройки модуля
    }
}

namespace PABCSystem_implementation______
{
    public static class PABCSystem_implementation______
    {
        //Запуск системного модуля: язык из настроек
        public static void InitModule()
        {
            object locale;
            if (PABCSystem.PABCSystem.__CONFIG__.TryGetValue("full_locale", out locale))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo((string)locale);
        }

        //Завершение системного модуля: сброс вывода
        public static void FinalizeModule()
        {
            Console.Out.Flush();
        }
    }
}

namespace PABCExtensions_implementation______
{
    public static class PABCExtensions_implementation______
    {
        //Запуск модуля расширений: ему нечего готовить
        public static void InitModule() {}
    }
}
