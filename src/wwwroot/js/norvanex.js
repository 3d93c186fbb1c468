// The page scripts that the app's code calls through JS interop (VenusJS, VulcanJS and the pages' own calls), in their
// plainest working form. The Electron host's scripts are not here: nothing hands the page a deep link or files.
(() => {
    const root = document.documentElement;
    const urlParam = name => new URLSearchParams(location.search).get(name);
    const isEditable = el => !!el && (el.isContentEditable || ["INPUT", "TEXTAREA", "SELECT"].includes(el.tagName));

    // Renderer errors and stalls go to the app's log (RendererErrorLog, RendererStallLog).
    const log = (method, report) => Promise.resolve()
        .then(() => DotNet.invokeMethodAsync("Norvanex", method, JSON.stringify({ ...report, location: location.href,
            visibility: document.visibilityState, windowId: urlParam("windowId"), slotId: urlParam("slotId") })))
        .catch(() => { });
    addEventListener("error", e => log("LogJsError", { type: "error", message: e.message, source: e.filename, lineno: e.lineno, colno: e.colno, stack: e.error?.stack }));
    addEventListener("unhandledrejection", e => log("LogJsError", { type: "unhandledrejection", message: String(e.reason), stack: e.reason?.stack }));
    let tick = performance.now();
    setInterval(() => {
        const now = performance.now(), gap = now - tick;
        tick = now;
        if (gap > 5000 && document.visibilityState === "visible") log("LogRendererStall", { message: `Renderer stalled for ${Math.round(gap)} ms` });
    }, 1000);

    // Themes: each window keeps its theme in local storage; a theme other than Light or Dark follows the system.
    const themeKey = windowId => "norvanex-theme-" + windowId;
    const applyTheme = theme => {
        const dark = theme === "Dark" || (theme !== "Light" && matchMedia("(prefers-color-scheme: dark)").matches);
        root.dataset.theme = theme || "Default";
        root.classList.toggle("dark", dark);
        return dark;
    };
    window.getThemeStorageKey = () => themeKey(urlParam("windowId") || 0);
    window.updateTheme = () => applyTheme(localStorage.getItem(window.getThemeStorageKey()));
    window.adoptWindowTheme = (windowId, theme) => applyTheme(theme ?? localStorage.getItem(themeKey(windowId)));
    window.venusProbeGetIsDark = () => matchMedia("(prefers-color-scheme: dark)").matches;

    // An image that failed to load is tried once more, then hidden.
    window.venusImgRetry = img => {
        if (img.dataset.retried) {
            img.style.visibility = "hidden";
            return;
        }
        img.dataset.retried = "1";
        setTimeout(() => img.src = img.src, 1000);
    };

    // A file dropped on a page is not opened by the browser (that would leave the app's page).
    const preventFileDrop = e => {
        if (e.dataTransfer?.types.includes("Files")) e.preventDefault();
    };
    window.startGlobalDropPrevention = () => ["dragover", "drop"].forEach(type => document.addEventListener(type, preventFileDrop));
    window.vulcanDragAndDrop = { initLocalFileDrops: window.startGlobalDropPrevention };

    // The host's hand-offs: the handler is kept, and nothing is pending.
    const handlers = {};
    window.setDeepLinkHandler = handler => handlers.deepLink = handler;
    window.checkPendingDeepLink = () => null;
    window.setBrainBoxFilesHandler = handler => handlers.brainBoxFiles = handler;
    window.checkPendingBrainBoxFiles = () => null;
    window.setBrzFilesHandler = handler => handlers.brzFiles = handler;
    window.checkPendingBrzFiles = () => null;

    // Gestures: the mouse's back and forward buttons, and a horizontal two-finger swipe, move in the tab's history.
    let gestureTarget = null, swipeX = 0, swipeTimer = 0;
    const onMouseUp = e => {
        if (e.button !== 3 && e.button !== 4) return;
        e.preventDefault();
        gestureTarget.invokeMethodAsync(e.button === 3 ? "OnNavigateBack" : "OnNavigateForward");
    };
    const onWheel = e => {
        if (Math.abs(e.deltaX) <= Math.abs(e.deltaY)) return;
        swipeX += e.deltaX;
        clearTimeout(swipeTimer);
        swipeTimer = setTimeout(() => {
            if (Math.abs(swipeX) > 200) gestureTarget?.invokeMethodAsync(swipeX < 0 ? "OnSwipeRight" : "OnSwipeLeft");
            swipeX = 0;
        }, 150);
    };
    window.vulcanGestures = {
        init(target) {
            gestureTarget = target;
            document.addEventListener("mouseup", onMouseUp);
            document.addEventListener("wheel", onWheel, { passive: true });
        },
        cleanup() {
            document.removeEventListener("mouseup", onMouseUp);
            document.removeEventListener("wheel", onWheel);
            gestureTarget = null;
        }
    };

    // Keyboard: keys with Ctrl, Cmd or Alt go to the subscribers as shortcuts ("CmdOrCtrl+Shift+Z"), other keys as
    // single keys; a key bound to a command (setShortcuts: command id to "Control+Shift+Z") does not also do the
    // browser's own work outside edit controls.
    const subscribers = [];
    let shortcuts = {}, ignoreShortcuts = false, undoTarget = null, undoContext = "none";
    const shortcutOf = e => [e.ctrlKey || e.metaKey ? "CmdOrCtrl" : "", e.altKey ? "Alt" : "", e.shiftKey ? "Shift" : "",
        e.key.length === 1 ? e.key.toUpperCase() : e.key].filter(Boolean).join("+");
    const bindingOf = e => [e.metaKey ? "Command" : "", e.ctrlKey ? "Control" : "", e.altKey ? "Option" : "", e.shiftKey ? "Shift" : "",
        e.code.replace(/^Key/, "").replace(/^Digit/, "D")].filter(Boolean).join("+");
    const onKeyDown = e => {
        if (ignoreShortcuts || ["Control", "Meta", "Alt", "Shift"].includes(e.key)) return;
        const editable = isEditable(document.activeElement);
        if (!editable && Object.values(shortcuts).some(bindings => bindings.includes(bindingOf(e)))) e.preventDefault();
        subscribers.forEach(subscriber => e.ctrlKey || e.metaKey || e.altKey
            ? subscriber.invokeMethodAsync("OnShortcutAsync", shortcutOf(e), editable, e.repeat)
            : subscriber.invokeMethodAsync("OnSingleKeyAsync", e.key));
    };
    const onFocusChange = () => setTimeout(() => {
        const context = window.venusKeyboard.getUndoContext();
        if (context === undoContext) return;
        undoContext = context;
        undoTarget?.invokeMethodAsync("UndoContextChangedAsync", context);
    });
    window.venusKeyboard = {
        init: () => document.addEventListener("keydown", onKeyDown),
        setIgnoreGlobalKeyboardShortcuts: ignore => ignoreShortcuts = ignore,
        addSubscriber: subscriber => subscribers.push(subscriber),
        setShortcuts: byCommand => shortcuts = byCommand,
        initUndoContextTracking(target) {
            undoTarget = target;
            ["focusin", "focusout"].forEach(type => document.addEventListener(type, onFocusChange));
        },
        disposeUndoContextTracking() {
            ["focusin", "focusout"].forEach(type => document.removeEventListener(type, onFocusChange));
            undoTarget = null;
        },
        getUndoContext: () => isEditable(document.activeElement) ? "editable" : "none",
        nativeTextUndo: () => document.execCommand("undo"),
        nativeTextRedo: () => document.execCommand("redo")
    };

    // Page utilities: the hint tip, CSS variables and dark mode.
    const appCssVars = new Set();
    let hintRedirectTarget = null;
    window.venusUtils = {
        setHintRedirectModeFromDotNet: target => hintRedirectTarget = target,
        clearHintRedirectMode: () => hintRedirectTarget = null,
        showHintAt(x, y, text, position) {
            let hint = document.getElementById("venus-hint");
            if (!hint) {
                hint = document.body.appendChild(document.createElement("div"));
                hint.id = "venus-hint";
            }
            hint.textContent = text;
            hint.style.cssText = `position: fixed; left: ${x}px; top: ${y}px; z-index: 100; pointer-events: none;
                transform: translate(-50%, ${position === 0 ? "-100%" : "0"}); padding: 2px 6px; background: #333; color: #fff;`;
        },
        hideHint: () => document.getElementById("venus-hint")?.remove(),
        setBaseFontSize: size => root.style.setProperty("--base-font-size", size + "px"),
        removeAppCssVars() {
            appCssVars.forEach(name => root.style.removeProperty(name));
            appCssVars.clear();
        },
        setIsDark: dark => root.classList.toggle("dark", dark)
    };

    // DOM utilities of dialogs: focus, measuring, and keeping focus inside a modal dialog.
    const blocks = {};
    window.venusDomUtils = {
        focusFirstEditControlUnlessFocusWithin(id) {
            const element = document.getElementById(id);
            if (element && !element.contains(document.activeElement)) element.querySelector("input, textarea, select, [contenteditable]")?.focus();
        },
        getElementFitHeight: id => Math.ceil(document.getElementById(id)?.scrollHeight ?? 0),
        observeElementHeight(id, target, method) {
            const element = document.getElementById(id);
            if (!element) return;
            let height = 0;
            const observer = new ResizeObserver(() => {
                if (element.scrollHeight === height) return;
                height = element.scrollHeight;
                target.invokeMethodAsync(method, height).catch(() => observer.disconnect());
            });
            observer.observe(element);
        },
        setCssVariable(name, value) {
            root.style.setProperty(name, value);
            appCssVars.add(name);
        },
        blockOutside(rootId, focusId, selectors, reason, target, hasEscape) {
            const old = blocks[rootId];
            if (old) {
                document.removeEventListener("focusin", old.onFocusIn);
                document.removeEventListener("keydown", old.onKeyDown);
            }
            const block = blocks[rootId] = {
                onFocusIn: e => {
                    const dialog = document.getElementById(rootId);
                    if (dialog && !dialog.contains(e.target) && e.target.matches?.(selectors.join(","))) document.getElementById(focusId)?.focus();
                },
                onKeyDown: e => {
                    if (hasEscape && e.key === "Escape" && document.getElementById(rootId)) target.invokeMethodAsync("OnEscapeAsync");
                }
            };
            document.addEventListener("focusin", block.onFocusIn);
            document.addEventListener("keydown", block.onKeyDown);
        }
    };
})();
