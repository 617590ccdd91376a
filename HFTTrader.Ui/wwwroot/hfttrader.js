// Browser helpers the C# UI calls by name (IJSRuntime): hfttrader.*, hftTheme.*, hftPop.*, hftFit.*.
// Loaded once by the host page as _content/HFTTrader.Ui/hfttrader.js. A .NET reference passed in may be
// disposed by the time a callback fires, so every invokeMethodAsync swallows its rejection.
(() => {
    const call = (ref, method, ...args) => ref?.invokeMethodAsync(method, ...args).catch(() => { });

    async function copyText(text) {
        try { await navigator.clipboard.writeText(text); return; } catch { }
        // Clipboard API refused (no focus or permission): fall back to a selected textarea.
        const t = document.createElement('textarea');
        t.value = text; t.style.cssText = 'position:fixed;opacity:0';
        document.body.appendChild(t); t.select(); document.execCommand('copy'); t.remove();
    }

    // Plain SQL pretty-print: clauses on their own lines, AND/OR/ON indented, top-level commas broken.
    // String literals, quoted names and comments pass through untouched.
    const clauses = /\s*\b(select|from|where|group\s+by|order\s+by|having|limit|offset|qualify|window|values|with|union(?:\s+all)?|except|intersect|(?:(?:left|right|full|inner|cross)\s+(?:outer\s+)?)?join)\b\s*/gi;
    const joiners = /\s*\b(and|or|on)\b\s*/gi;
    function beautifySql(sql) {
        let out = '', depth = 0;
        sql.split(/('(?:[^']|'')*'|"(?:[^"]|"")*"|--[^\n]*|\/\*[\s\S]*?\*\/)/).forEach((part, i) => {
            if (i % 2) { out += part + (part.startsWith('--') ? '\n' : ''); return; }
            let code = part.replace(/\s+/g, ' ')
                .replace(clauses, (_, k) => '\n' + k.toUpperCase().replace(/\s+/g, ' ') + ' ')
                .replace(joiners, (_, k) => '\n  ' + k.toUpperCase() + ' ');
            if (out.endsWith('\n')) code = code.trimStart();
            let skip = false;
            for (const ch of code) {
                if (skip && ch === ' ') continue;
                skip = false;
                if (ch === '(') depth++; else if (ch === ')') depth--;
                if (ch === ',' && depth === 0) { out += ',\n  '; skip = true; } else out += ch;
            }
        });
        return out.replace(/ +\n/g, '\n').trim();
    }

    // The SQL editor: a textarea inside the host element, one per host.
    const editors = new WeakMap();
    const sqlEditor = {
        create(host, text, completionJson, ref, debounceMs) {
            if (!host) return;
            sqlEditor.destroy(host);
            const ta = document.createElement('textarea');
            ta.className = 'sql-ta'; ta.spellcheck = false; ta.value = text ?? '';
            let timer = 0;
            const report = () => { clearTimeout(timer); timer = setTimeout(() => call(ref, 'OnEditorInput', ta.value), debounceMs); };
            ta.addEventListener('input', report);
            ta.addEventListener('keydown', e => {
                const mod = e.ctrlKey || e.metaKey;
                if (mod && e.key === 'Enter') { e.preventDefault(); clearTimeout(timer); call(ref, 'RunFromEditor', ta.value); }
                else if (mod && e.shiftKey && e.key.toLowerCase() === 'f') { e.preventDefault(); sqlEditor.beautify(host); report(); }
            });
            host.appendChild(ta);
            editors.set(host, { ta, stop: () => clearTimeout(timer) });
        },
        setText(host, text) { const e = editors.get(host); if (e) e.ta.value = text ?? ''; },
        getText(host) { return editors.get(host)?.ta.value ?? ''; },
        focus(host) { editors.get(host)?.ta.focus(); },
        beautify(host) { const e = editors.get(host); if (e) e.ta.value = beautifySql(e.ta.value); },
        destroy(host) {
            const e = host && editors.get(host);
            if (!e) return;
            e.stop(); e.ta.remove(); editors.delete(host);
        },
    };

    const themeWatchers = new Map();
    let nextThemeId = 1;

    window.hfttrader = {
        observeViewport(ref) {
            const report = () => call(ref, 'OnViewportChanged', innerWidth, innerHeight);
            let frame = 0;
            addEventListener('resize', () => { cancelAnimationFrame(frame); frame = requestAnimationFrame(report); });
            report();
        },
        capturePointer(el, id) { try { el?.setPointerCapture(id); } catch { } },
        releasePointer(el, id) { try { el?.releasePointerCapture(id); } catch { } },
        setTheme(theme) {
            document.documentElement.classList.toggle('light', theme === 'light');
            for (const ref of themeWatchers.values()) call(ref, 'ThemeChanged');
        },
        copyText,
        gridCopy: copyText,
        atBottom(el) { return !el || el.scrollHeight - el.scrollTop - el.clientHeight < 4; },
        scrollToBottom(el) { if (el) el.scrollTop = el.scrollHeight; },
        sqlEditor,
        gridFocus(el) { el?.focus({ preventScroll: true }); },
        gridBlur(el) { el?.blur(); },
        // Width in px of the widest rendered cell text in column col.
        gridAutofit(el, col) {
            let w = 0;
            const range = document.createRange();
            for (const c of el?.querySelectorAll(`[data-col="${col}"]`) ?? []) {
                range.selectNodeContents(c);
                w = Math.max(w, range.getBoundingClientRect().width);
            }
            return Math.ceil(w);
        },
    };

    window.hftTheme = {
        resolve(tokens) {
            const cs = getComputedStyle(document.documentElement);
            return Object.fromEntries(tokens.map(t => [t, cs.getPropertyValue(t).trim()]));
        },
        watch(ref) { const id = nextThemeId++; themeWatchers.set(id, ref); return id; },
        unwatch(id) { themeWatchers.delete(id); },
    };

    // One open popover at a time: Esc, a scroll outside it or a resize asks .NET to close it.
    // Clicks outside land on the popover's own backdrop/scrim element.
    const popSelector = '.ctx-menu, .sympick-pop';
    let pop = null;
    function place(el, w, h) {
        const r = el.getBoundingClientRect();
        const left = Math.max(8, Math.min(r.left, innerWidth - w - 8));
        let top = r.bottom + 4;
        if (top + h > innerHeight - 8 && r.top - h - 4 >= 8) top = r.top - h - 4;
        top = Math.max(8, Math.min(top, innerHeight - h - 8));
        return `left:${Math.round(left)}px;top:${Math.round(top)}px`;
    }
    window.hftPop = {
        anchor(el, w, h) { return el ? place(el, w, h) + `;width:${w}px` : ''; },
        anchorFor(el, h) {
            const w = el?.getBoundingClientRect().width ?? 0;
            return el ? place(el, w, h) + `;min-width:${Math.round(w)}px;max-height:${h}px` : '';
        },
        watch(ref) {
            hftPop.unwatch();
            const close = e => {
                if (e.type === 'keydown' && e.key !== 'Escape') return;
                if (e.type === 'scroll' && e.target instanceof Element && e.target.closest(popSelector)) return;
                hftPop.unwatch();
                call(ref, 'ClosePopover');
            };
            pop = close;
            document.addEventListener('keydown', close, true);
            document.addEventListener('scroll', close, true);
            addEventListener('resize', close);
        },
        unwatch() {
            if (!pop) return;
            document.removeEventListener('keydown', pop, true);
            document.removeEventListener('scroll', pop, true);
            removeEventListener('resize', pop);
            pop = null;
        },
        // Runs after the render that moved the highlight reaches the page.
        scrollActive() { setTimeout(() => document.querySelector('.ctx-menu .ctx-item.act')?.scrollIntoView({ block: 'nearest' }), 30); },
        focusList() { document.querySelector('.dd-menu')?.focus({ preventScroll: true }); },
    };

    // Plot size for the metrics overlay: plot height, row pitch of .mx-ovl-row, caption height.
    const fits = new Map();
    window.hftFit = {
        watch(el, ref) {
            if (!el) return;
            hftFit.unwatch(el);
            const measure = () => {
                const rows = el.querySelectorAll('.mx-ovl-row');
                const pitch = rows.length > 1 ? rows[1].offsetTop - rows[0].offsetTop : rows[0]?.offsetHeight ?? 0;
                call(ref, 'PlotResized', el.clientHeight, pitch, el.querySelector('.mx-ovl-cap')?.offsetHeight ?? 0);
            };
            const ro = new ResizeObserver(measure);
            ro.observe(el);
            const overlay = el.querySelector('.mx-ovl');
            if (overlay) ro.observe(overlay);
            fits.set(el, ro);
        },
        // A removed element arrives as null, so every watcher whose element left the page goes too.
        unwatch(el) {
            for (const [k, ro] of fits)
                if (k === el || !k.isConnected) { ro.disconnect(); fits.delete(k); }
        },
    };
})();
