// Tells a web embed (ElectronWebEmbedControl) where its element is, so that the host places the embed's web view over it.
let dotNetHelper = null;
const tracked = new Map();

export const webEmbedHelper = {
    setDotNetHelper(helper) {
        dotNetHelper = helper;
    },
    startTracking(elementId) {
        const element = document.getElementById(elementId);
        if (!element) return;
        const helper = dotNetHelper;
        const report = () => {
            const r = element.getBoundingClientRect();
            helper.invokeMethodAsync("PositionWebEmbed", r.x, r.y, r.width, r.height);
        };
        const observer = new ResizeObserver(report);
        observer.observe(element);
        window.addEventListener("resize", report);
        tracked.set(elementId, { observer, report });
    },
    stopTracking(elementId) {
        const entry = tracked.get(elementId);
        if (!entry) return;
        entry.observer.disconnect();
        window.removeEventListener("resize", entry.report);
        tracked.delete(elementId);
    }
};
