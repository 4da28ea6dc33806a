/*
 * Maps the dog's state to one short status phrase. The checks run in priority order and the first
 * match wins. Being downed or waiting for dawn hides everything else, riding beats combat, and
 * rest poses beat the mode-based phrases.
 */
namespace ValheimAICompanion
{
    internal static class HatiActivityText
    {
        internal static string Describe(DogMode mode, int life, bool combat, bool ridden, bool yielding, int pose, bool full, bool arrived, bool collecting)
        {
            if (life == (int)DogLifeState.Downed) return "При смерти · нужна еда";
            if (life == (int)DogLifeState.WaitingDawn) return "Ждёт рассвета";
            if (ridden) return "Под седлом";
            if (combat) return "В бою";
            if (yielding) return "Уступает дорогу";
            if (pose == (int)DogRestPose.Sleeping) return "Спит";
            if (pose == (int)DogRestPose.Sitting) return "Отдыхает";
            // A full backpack is reported only in the gathering, hunting and fishing modes.
            if (full && (mode == DogMode.Gather || mode == DogMode.Hunt || mode == DogMode.Fish)) return "Карман полон";
            if (collecting) return "Собирает добычу";
            if (mode == DogMode.Home || mode == DogMode.Kennel) return arrived ? "Дома · отдыхает" : "Возвращается домой";
            if (mode == DogMode.Stay || mode == DogMode.Away) return arrived ? "Ждёт" : "Идёт к месту";
            if (mode == DogMode.Fish) return "Ищет рыбу";
            if (mode == DogMode.Gather) return "Ищет припасы";
            if (mode == DogMode.Hunt) return "Ждёт цель для охоты";
            if (mode == DogMode.Guard) return "Охраняет";
            // Any other mode gets the default phrase.
            return "Рядом";
        }
    }
}
