using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace DualSenseRain
{
    /// <summary>
    /// Функциональный тачпад: нажатия левой/правой половин — кнопки
    /// действий, свайпы — по направлениям. Действия держат свои игровые
    /// кнопки в общем наборе удержаний, так что отпускание одного источника
    /// не обрывает удержание другого.
    /// </summary>
    internal sealed class Touchpad
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<TouchAction> ClickLeft, ClickRight;
        public readonly ConfigEntry<TouchAction> SwipeUp, SwipeDown, SwipeLeft, SwipeRight;
        public readonly ConfigEntry<float> SwipeDistance, LeftZoneWidth;
        public readonly ConfigEntry<TouchAction> Tap;
        public readonly ConfigEntry<bool> MenuFinger;
        public readonly ConfigEntry<float> MenuStep;
        public bool CursorMode;
        public Action OnGesture;
        public Action<string> Log;
        public Action<int, int> MenuMove;       // (направление x, направление y)
        public Action MenuSubmit;                // клик по тачпаду — выбрать
        public Action MenuBack;
        public Action<int> MenuTab;              // двумя пальцами: -1 влево, +1 вправо
        public Func<bool> ScoreboardVisible;
        public Func<bool> ToggleScoreboardDirect;
        public Action<bool, float, float> Inventory; // активность, нажатие, перекрестие

        // Два пальца в меню: вкладки и выход.
        private float mx0, my0;
        private bool two, twoFired;
        private float tx0, ty0;

        /// <summary>Палец ведёт выделение по предметам табло.</summary>
        private bool invActive;
        private bool lastSb;
        private bool lastMode;
        /// <summary>После смены режима: ждём отпускания пальца — иначе
        /// остаток его пути распознаётся как свайп.</summary>
        private bool waitLift;
        private float downAt, travel;

        // Табло открыто жестом тачпада: его кнопка удерживается, пока
        // табло не закрыто.
        public bool ScoreboardOpen { get; private set; }

        /// <summary>true, пока палец держит левую/правую кнопку: их
        /// игровые действия убираем из подсказок.</summary>
        public bool SuppressGameInfo { get { return wasClick && heldClick != TouchAction.Scoreboard; } }

        private bool wasDown, wasClick;
        private float startX, startY, lastX, lastY;
        private bool swipeFired;
        private TouchAction heldClick = TouchAction.None;
        private readonly Dictionary<string, int> namePressed = new Dictionary<string, int>();
        private int lastSeq = -1;
        /// <summary>Игровые кнопки, которые сейчас держит тачпад: действия
        /// из кликов/свайпов и кнопка табло.</summary>
        private readonly HashSet<int> held = new HashSet<int>();
        /// <summary>Кадр начала нажатия по id: IsDown отдаёт true только
        /// на первом кадре удержания.</summary>
        private readonly Dictionary<int, int> pressedFrame = new Dictionary<int, int>();
        /// <summary>id, нажатые коротким импульсом (свайп), и до какого
        /// момента их держать.</summary>
        private readonly Dictionary<int, float> pulseUntil = new Dictionary<int, float>();

        /// <summary>Кадр, в котором IsDown уже вернул true для id.</summary>
        private readonly Dictionary<int, int> downSeen = new Dictionary<int, int>();
        private readonly Dictionary<string, int> nameSeen = new Dictionary<string, int>();

        public Touchpad(ConfigFile c)
        {
            // BepInEx keeps these values within the given ranges: MenuStep 0.05–0.4, LeftZoneWidth
            // 0.15–0.85 and swipe length 0.1–0.8, all as fractions of pad width.
            Enabled = c.Bind("Touchpad", "Enabled", true, "Функциональный тачпад: нажатия половинок и свайпы.");
            ClickLeft = c.Bind("Touchpad", "ClickLeft", TouchAction.Ping, "Нажатие левой половины тачпада.");
            ClickRight = c.Bind("Touchpad", "ClickRight", TouchAction.Ping, "Нажатие правой половины тачпада. По умолчанию — пинг, как и левая (табло — свайпом влево).");
            SwipeUp = c.Bind("Touchpad", "SwipeUp", TouchAction.Equipment, "Свайп вверх.");
            SwipeDown = c.Bind("Touchpad", "SwipeDown", TouchAction.Interact, "Свайп вниз.");
            SwipeLeft = c.Bind("Touchpad", "SwipeLeft", TouchAction.ScoreboardToggle, "Свайп влево: меню предметов (табло) — открыть/закрыть.");
            SwipeRight = c.Bind("Touchpad", "SwipeRight", TouchAction.Pause, "Свайп вправо: обычное меню (пауза).");
            Tap = c.Bind("Touchpad", "Tap", TouchAction.ScoreboardToggle, "Одиночное лёгкое касание (без нажатия): табло — открыть/закрыть.");
            MenuFinger = c.Bind("Touchpad", "MenuFinger", true, "В меню тачпад листает пункты: ведёшь палец — переход по пунктам, нажатие — выбрать, двумя пальцами влево/вправо — вкладки, двумя вниз — назад. Табло: палец по предметам — описание.");
            MenuStep = c.Bind("Touchpad", "MenuStep", 0.14f, new ConfigDescription("Сколько провести пальцем на один пункт меню (доля ширины тачпада).", new AcceptableValueRange<float>(0.05f, 0.4f)));
            LeftZoneWidth = c.Bind("Touchpad", "LeftZoneWidth", 0.5f, new ConfigDescription("Размер левой «кнопки» тачпада (доля ширины). Остальное — правая кнопка. Например 0.35 — левая узкая, правая широкая.", new AcceptableValueRange<float>(0.15f, 0.85f)));
            SwipeDistance = c.Bind("Touchpad", "SwipeDistance2", 0.2f, new ConfigDescription("Длина свайпа (доля ширины тачпада).", new AcceptableValueRange<float>(0.1f, 0.8f)));
        }

        /// <summary>Игровая кнопка тача для действия тачпада.</summary>
        public static int ActionId(TouchAction a)
        {
            // Scoreboard and ScoreboardToggle share button 19. -1 means no game button, and Press
            // ignores it.
            switch (a)
            {
                case TouchAction.Ping: return 28;
                case TouchAction.Scoreboard:
                case TouchAction.ScoreboardToggle: return 19;
                case TouchAction.Equipment: return 6;
                case TouchAction.Interact: return 5;
                case TouchAction.Sprint: return 18;
                case TouchAction.Jump: return 4;
                default: return -1;
            }
        }

        public void Update(Gyro gyro)
        {
            // Unscaled time keeps tap and pulse timing running while the game is paused.
            float now = Time.unscaledTime;
            // Снятие коротких импульсов: кнопка остаётся нажатой, если её
            // держит клик по тачпаду или открытое жестом табло.
            if (pulseUntil.Count > 0)
            {
                // Expired ids are collected first because a dictionary cannot be changed while it
                // is being enumerated. This runs before the enabled check, so pulses still end
                // when the touchpad is off.
                var done = new List<int>();
                foreach (var kv in pulseUntil)
                    if (now >= kv.Value) done.Add(kv.Key);
                foreach (var id in done)
                {
                    pulseUntil.Remove(id);
                    if (!IsClickHeld(id) && !(ScoreboardOpen && id == 19))
                        held.Remove(id);
                }
            }
            // With no touch data, the click hold is dropped on every call so no game button stays
            // stuck.
            if (!Enabled.Value || gyro == null || !gyro.Running) { ReleaseClick(); return; }

            bool down, click; float x, y; int seq;
            gyro.TouchSnapshot(out down, out click, out x, out y, out seq);
            // The same sequence number means there is no new touch frame, so all edge state is
            // left as it was.
            if (seq == lastSeq) return; // нового кадра тача нет
            lastSeq = seq;
            // The click's release edge is taken in every mode below, so a click let go in a menu,
            // on the scoreboard or while waiting for a lift leaves no game button held.
            if (!click && wasClick) ReleaseClick();
            bool down2; float x2, y2;
            gyro.Touch2Snapshot(out down2, out x2, out y2);
            // Смена режима: ждём отпускания пальца и только потом
            // разрешаем жесты — иначе остаток пути пальца распознаётся
            // как свайп.
            if (CursorMode != lastMode) { lastMode = CursorMode; if (down) waitLift = true; }
            if (waitLift)
            {
                // While waiting, the last state is still tracked so that the eventual lift is seen
                // as a release edge.
                if (down) { wasDown = down; wasClick = click; lastX = x; lastY = y; return; }
                waitLift = false; // палец отпущен — дальше свежие жесты
                // The lift frame reaches the release branch below; with swipeFired set, it cannot
                // count as a Tap.
                swipeFired = true; // остаток нажатия не считаем свайпом
            }
            // Menu mode consumes every touch. swipeFired stays set so that leaving the menu
            // mid-touch cannot fire a swipe.
            if (CursorMode && MenuFinger.Value) { EndInventory(); MenuUpdate(down, click, x, y, down2, x2, y2); wasClick = click; wasDown = down; lastX = x; lastY = y; swipeFired = true; return; }
            // Табло открыто: палец листает пункты.
            bool sbOpen = MenuFinger.Value && ScoreboardVisible != null && ScoreboardVisible.Invoke();
            if (sbOpen != lastSb) { lastSb = sbOpen; Log?.Invoke("[тачпад] табло " + (sbOpen ? "открыто" : "закрыто")); if (down) { waitLift = true; wasDown = down; wasClick = click; lastX = x; lastY = y; return; } } // палец мог остаться на тачпаде — ждём отпускания
            if (sbOpen)
            {
                // Короткое касание пальцем = закрыть табло.
                if (down && !wasDown) { downAt = now; travel = 0f; }
                // travel sums the absolute steps along the path rather than the net displacement,
                // so wiggling in place also cancels a tap.
                if (down && wasDown) travel += Mathf.Abs(x - lastX) + Mathf.Abs(y - lastY);
                // A tap here means a lift within 0.25 s, with under 0.04 total travel and no
                // click.
                if (!down && wasDown && now - downAt < 0.25f && travel < 0.04f && !click) { Log?.Invoke("[тачпад] касание в табло → закрыть"); Special(TouchAction.ScoreboardToggle); }
                MenuUpdate(down, click, x, y, down2, x2, y2); wasClick = click; wasDown = down;
                lastX = x; lastY = y; swipeFired = true; return;
            }
            if (click && !wasClick)
            {
                // x is compared directly with the width fraction. With 0.35, x = 0.3 falls in the
                // left zone and x = 0.4 in the right.
                heldClick = x < LeftZoneWidth.Value ? ClickLeft.Value : ClickRight.Value;
                if (!Special(heldClick)) Press(ActionId(heldClick));
                // A click consumes the touch: it can no longer become a swipe or a tap.
                swipeFired = true;
            }
            wasClick = click;

            if (down && !wasDown)
            {
                // Касание, начатое сразу с нажатием, свайпом уже не считается.
                startX = lastX = x; startY = lastY = y; swipeFired = click;
                // Отсчёт для распознавания короткого касания (Tap).
                downAt = now; travel = 0f;
            }
            else if (!down && wasDown)
            {
                // Короткое касание без движения и кнопки = Tap.
                if (!swipeFired && now - downAt < 0.25f && travel < 0.04f)
                {
                    Log?.Invoke("[тачпад] касание → " + Tap.Value);
                    Special(Tap.Value);
                }
            }
            else if (down)
            {
                travel += Mathf.Abs(x - lastX) + Mathf.Abs(y - lastY);
                lastX = x; lastY = y;
                if (!swipeFired)
                {
                    // The y distance is scaled by the same factor here and in MenuUpdate before it
                    // is compared with x. Vertical swipes need only 60% of the length: 0.12 after
                    // scaling with the default 0.2. When |dx| equals |dy|, neither direction
                    // fires.
                    float dx = x - startX, dy = (y - startY) * 0.562272f; // нормализуем по ширине
                    float need = SwipeDistance.Value;
                    TouchAction ta = TouchAction.None;
                    if (Mathf.Abs(dx) >= need && Mathf.Abs(dx) > Mathf.Abs(dy))
                        ta = dx > 0 ? SwipeRight.Value : SwipeLeft.Value;
                    else if (Mathf.Abs(dy) >= need * 0.6f && Mathf.Abs(dy) > Mathf.Abs(dx))
                        ta = dy < 0 ? SwipeUp.Value : SwipeDown.Value;
                    if (ta != TouchAction.None)
                    {
                        Log?.Invoke("[тачпад] свайп " + (Mathf.Abs(dx) > Mathf.Abs(dy)
                            ? (dx > 0 ? "вправо" : "влево") : (dy < 0 ? "вверх" : "вниз")) + " → " + ta);
                        // At most one swipe fires per touch.
                        swipeFired = true;
                        if (!Special(ta))
                        {
                            int sid = ActionId(ta);
                            Press(sid);
                            // The pulse is expired at the top of Update. A click holding the same
                            // button keeps it held past the pulse.
                            pulseUntil[sid] = now + 0.12f; // свайп — короткий импульс кнопки, не удержание
                        }
                    }
                }
            }
            wasDown = down;
        }

        /// <summary>Игровая кнопка удерживается текущим кликом по тачпаду.</summary>
        private bool IsClickHeld(int id)
        {
            return wasClick && ActionId(heldClick) == id;
        }

        /// <summary>Действия, которые мод выполняет напрямую.</summary>
        private bool Special(TouchAction a)
        {
            switch (a)
            {
                case TouchAction.ScoreboardToggle:
                    // If the scoreboard can be toggled directly, the gesture hold on 19 is
                    // dropped. Otherwise, button 19 is held until the next toggle.
                    if (ToggleScoreboardDirect != null && ToggleScoreboardDirect.Invoke())
                    {
                        ScoreboardOpen = false;
                        held.Remove(19);
                        OnGesture?.Invoke();
                        return true;
                    }
                    ScoreboardOpen = !ScoreboardOpen;
                    if (ScoreboardOpen) { Press(19); }
                    // Закрытие: кнопку табло не снимаем, если её держит клик.
                    else if (!IsClickHeld(19)) { held.Remove(19); }
                    OnGesture?.Invoke();
                    return true;
                case TouchAction.Pause:
                    // Перед паузой закрываем табло, открытое жестом.
                    if (ScoreboardOpen) Special(TouchAction.ScoreboardToggle);
                    try { PauseManager.TogglePauseScreen(); } catch { }
                    OnGesture?.Invoke();
                    return true;
            }
            return false;
        }

        /// <summary>Закрыть табло, если оно открыто (для внешних состояний).</summary>
        public void CloseScoreboard()
        {
            if (ScoreboardOpen) Special(TouchAction.ScoreboardToggle);
        }

        /// <summary>Палец ушёл с тачпада — если был в инвентаре, сообщаем об
        /// отпуске, чтобы выделение не залипало на прежней клетке.</summary>
        private void EndInventory()
        {
            if (!invActive) return;
            invActive = false;
            Inventory?.Invoke(false, 0f, 0f);
        }

        /// <summary>Жесты тачпада в меню: движение пальцем на шаг сдвигает
        /// выбор на пункт, нажатие выбирает текущий, два пальца — вкладки
        /// и назад.</summary>
        private void MenuUpdate(bool down, bool click, float x, float y, bool down2, float x2, float y2)
        {
            float step = MenuStep.Value;
            // A click while a second finger is down does not submit.
            if (click && !wasClick && !down2) { Log?.Invoke("[тачпад] меню: выбрать"); MenuSubmit?.Invoke(); }
            // Два пальца: вкладки (влево/вправо) и выход (вниз) — ровно один
            // шаг на жест, дальше оба пальца двигаются вместе.
            if (down && down2)
            {
                // Two fingers are tracked by their midpoint, so both moving together count as one
                // gesture.
                float mx = (x + x2) * 0.5f, my = (y + y2) * 0.5f;
                if (!two) { two = true; twoFired = false; tx0 = mx; ty0 = my; }
                else if (!twoFired)
                {
                    float dx = mx - tx0, dy = (my - ty0) * 0.562272f;
                    // A tab needs more than 0.2 across. Back needs more than 0.14 downward (pad y
                    // grows downward). Both thresholds apply after y scaling.
                    if (Mathf.Abs(dx) > 0.2f && Mathf.Abs(dx) > Mathf.Abs(dy))
                    { twoFired = true; MenuTab?.Invoke(dx > 0 ? 1 : -1); }
                    else if (dy > 0.14f && dy > Mathf.Abs(dx)) { twoFired = true; MenuBack?.Invoke(); }
                }
                mx0 = x; my0 = y; // один палец к моменту отпускания второго — без скачка
                return;
            }
            if (two && !down2) { two = false; mx0 = x; my0 = y; }
            if (!down) return;
            if (!wasDown) { mx0 = x; my0 = y; return; }
            // Vertical steps need 80% of the horizontal step: 0.112 with the default 0.14. Each
            // axis must beat the other by a factor of 1.2, so diagonal moves do nothing.
            float dx2 = x - mx0, dy2 = (y - my0) * 0.562272f;
            float sy = step * 0.8f;
            // The anchor advances by exactly one step rather than to the finger, so long moves
            // carry over. A 0.30 sweep with step 0.14 gives one move now and another on the next
            // touch frame. The other axis' anchor resets to the finger so cross drift does not
            // build up. MenuMove gets +1 for up because pad y grows downward. The vertical anchor
            // moves by sy / 0.562272 in raw y to undo the scaling.
            if (Mathf.Abs(dx2) >= step && Mathf.Abs(dx2) > Mathf.Abs(dy2) * 1.2f)
            { Log?.Invoke("[тачпад] меню: " + (dx2 > 0 ? "вправо" : "влево")); MenuMove?.Invoke(dx2 > 0 ? 1 : -1, 0); mx0 += Mathf.Sign(dx2) * step; my0 = y; }
            else if (Mathf.Abs(dy2) >= sy && Mathf.Abs(dy2) > Mathf.Abs(dx2) * 1.2f)
            { Log?.Invoke("[тачпад] меню: " + (dy2 > 0 ? "вниз" : "вверх")); MenuMove?.Invoke(0, dy2 > 0 ? -1 : 1); my0 += Mathf.Sign(dy2) * sy / 0.562272f; mx0 = x; }
        }

        /// <summary>Отметить нажатие по имени в текущем кадре.</summary>
        public void PressName(string name) { namePressed[name] = Time.frameCount; }

        /// <summary>true один раз на отмеченное нажатие по имени — в кадре,
        /// где его впервые спросили.</summary>
        public bool IsDownName(string name)
        {
            int touched;
            if (!namePressed.TryGetValue(name, out touched)) return false;
            int now = Time.frameCount;
            // A press at frame N is reported only if queried at frame N or N+1. The first frame
            // that asks returns true for every call in that frame; later frames return false.
            if (now - touched > 1) return false;            // нажатие уже устарело
            int seen;
            if (nameSeen.TryGetValue(name, out seen) && seen >= touched) return seen == now;
            nameSeen[name] = now;
            return true;
        }

        private void Press(int id)
        {
            if (id < 0) return;
            // pressedFrame is set only when the id was not already held, so pressing a held button
            // does not produce a second IsDown.
            if (held.Add(id)) pressedFrame[id] = Time.frameCount;
        }

        private void ReleaseClick()
        {
            int cur = ActionId(heldClick);
            // Кнопку не снимаем, пока на неё идёт импульс свайпа или её
            // держит открытое жестом табло.
            if (cur >= 0 && !pulseUntil.ContainsKey(cur) && !(ScoreboardOpen && cur == 19)) held.Remove(cur);
            heldClick = TouchAction.None;
        }

        public bool IsHeld(int actionId)
        {
            return held.Contains(actionId);
        }

        /// <summary>Первый кадр нажатия кнопки тача (см. pressedFrame), чтобы
        /// действие в игре не срабатывало дважды за нажатие.</summary>
        public bool IsDown(int actionId)
        {
            int frame;
            // The same one-shot rule as IsDownName applies, and the button must also still be
            // held.
            if (!held.Contains(actionId) || !pressedFrame.TryGetValue(actionId, out frame)) return false;
            int now = Time.frameCount;
            if (now - frame > 1) return false;
            int seen;
            if (downSeen.TryGetValue(actionId, out seen) && seen >= frame) return seen == now;
            downSeen[actionId] = now;
            return true;
        }
    }
}
