// Canvas 2D curve benchmark for /graphics-benchmark: draws random Bezier curves each frame and shows the frame rate.
let state = null;

export const graphicsBenchmark = {
    initialize(canvasId, renderer, curveCount, fpsId, infoId) {
        const canvas = document.getElementById(canvasId);
        const ctx = renderer === "canvas2d" && canvas ? canvas.getContext("2d") : null;
        if (!ctx) return false;
        canvas.width = canvas.clientWidth * devicePixelRatio;
        canvas.height = canvas.clientHeight * devicePixelRatio;
        const curves = Array.from({ length: curveCount }, () => Array.from({ length: 8 }, () => Math.random()));
        state = { canvas, ctx, curves, fps: document.getElementById(fpsId), frame: 0, frames: 0, since: performance.now() };
        const info = document.getElementById(infoId);
        if (info) info.textContent = `${renderer} · ${curveCount} curves · ${canvas.width}×${canvas.height}`;
        return true;
    },
    start() {
        if (!state) return;
        const draw = now => {
            const { canvas, ctx, curves } = state;
            const w = canvas.width, h = canvas.height, t = now / 1000;
            ctx.fillStyle = "#000";
            ctx.fillRect(0, 0, w, h);
            ctx.lineWidth = devicePixelRatio;
            curves.forEach((c, i) => {
                const s = Math.sin(t + i) * 0.05;
                ctx.strokeStyle = `hsl(${(i * 37) % 360} 80% 60%)`;
                ctx.beginPath();
                ctx.moveTo(c[0] * w, c[1] * h);
                ctx.bezierCurveTo((c[2] + s) * w, c[3] * h, (c[4] - s) * w, c[5] * h, c[6] * w, c[7] * h);
                ctx.stroke();
            });
            state.frames++;
            if (now - state.since >= 1000) {
                if (state.fps) state.fps.textContent = `${Math.round(state.frames * 1000 / (now - state.since))} FPS`;
                state.frames = 0;
                state.since = now;
            }
            state.frame = requestAnimationFrame(draw);
        };
        state.frame = requestAnimationFrame(draw);
    },
    stop() { if (state) cancelAnimationFrame(state.frame); },
    destroy() { this.stop(); state = null; }
};
