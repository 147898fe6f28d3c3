// The panel page's script: reads the panel's JSON API and shows it. Every route is built from the
// mount path the page hands over, so the panel works under any prefix, the root included.
(function () {
	'use strict';

	const base = document.body.dataset.base || '';
	const filters = document.getElementById('filters');
	const results = document.getElementById('results');
	const status = document.getElementById('status');
	const live = document.getElementById('live');
	const download = document.getElementById('download');
	let stream = null;

	function api(path) {
		return fetch(base + '/api/' + path, { credentials: 'same-origin', headers: { Accept: 'application/json' } })
			.then(function (response) {
				if (response.status === 401) {
					location.href = base + '/login';
					throw new Error('signed out');
				}
				if (!response.ok) {
					throw new Error(response.status + ' ' + response.statusText);
				}
				return response.json();
			});
	}

	function query() {
		const params = new URLSearchParams();
		new FormData(filters).forEach(function (value, key) {
			if (value !== '') {
				params.append(key, value);
			}
		});
		return params.toString();
	}

	// Record text only ever goes in through textContent, never as markup.
	function cell(row, text, pre) {
		const td = row.insertCell();
		const target = pre ? td.appendChild(document.createElement('pre')) : td;
		target.textContent = text == null ? '' : String(text);
		return td;
	}

	function row(evt) {
		const tr = document.createElement('tr');
		tr.className = evt.level || '';
		cell(tr, evt.timestampUtc);
		cell(tr, evt.level);
		cell(tr, evt.app);
		cell(tr, evt.instance);
		cell(tr, evt.category);
		const message = cell(tr, evt.message, true);
		if (evt.exception) {
			message.appendChild(document.createElement('pre')).textContent = evt.exception;
		}
		if (evt.traceId) {
			const link = message.appendChild(document.createElement('a'));
			link.href = '#';
			link.textContent = 'trace ' + evt.traceId;
			link.addEventListener('click', function (e) {
				e.preventDefault();
				openTrace(evt.traceId);
			});
		}
		return tr;
	}

	function fail(error) {
		status.textContent = 'Failed: ' + error.message;
	}

	function loadContext() {
		return api('context').then(function (context) {
			document.getElementById('title').textContent = context.title;
			document.getElementById('user').textContent = context.username || '';
			document.getElementById('source').textContent = context.currentSource || 'none available';
			document.getElementById('sources').textContent = (context.sources || []).join(', ') || 'none';

			const apps = document.getElementById('apps');
			apps.replaceChildren();
			(context.apps || []).forEach(function (app) {
				const li = apps.appendChild(document.createElement('li'));
				li.appendChild(document.createElement('b')).textContent = app.name;
				const list = li.appendChild(document.createElement('ul'));
				(app.instances || []).forEach(function (instance) {
					const item = list.appendChild(document.createElement('li'));
					item.className = instance.alive ? 'alive' : 'down';
					item.textContent = instance.name + ' - ' + (instance.alive ? 'alive' : 'down')
						+ (instance.environment ? ', ' + instance.environment : '')
						+ (instance.lastSeenUtc ? ', last seen ' + instance.lastSeenUtc : '');
				});
			});

			const env = document.getElementById('env');
			const chosen = env.value;
			env.replaceChildren(new Option('any', ''));
			(context.environments || []).forEach(function (name) {
				env.add(new Option(name, name));
			});
			env.value = chosen;
		});
	}

	function search() {
		status.textContent = 'Searching…';
		return api('logs?' + query()).then(function (page) {
			results.replaceChildren(...page.events.map(row));
			status.textContent = page.events.length + ' records from ' + (page.source || 'no source')
				+ (page.truncated ? ' (truncated at the limit: narrow the filters or raise it)' : '');
		}).catch(fail);
	}

	function openTrace(traceId) {
		api('trace/' + encodeURIComponent(traceId)).then(function (trace) {
			document.getElementById('trace-id').textContent = traceId;
			document.getElementById('trace-results').replaceChildren(...trace.events.map(row));
			const section = document.getElementById('trace');
			section.hidden = false;
			section.scrollIntoView();
		}).catch(fail);
	}

	function follow() {
		if (stream) {
			stream.close();
			stream = null;
		}
		if (!live.checked) {
			return;
		}
		stream = new EventSource(base + '/api/stream?' + query());
		stream.addEventListener('log', function (message) {
			results.insertBefore(row(JSON.parse(message.data)), results.firstChild);
		});
		// The browser reconnects by itself; once it gives up, the session may be the reason, and
		// the context call sends a signed-out browser to the login page.
		stream.addEventListener('error', function () {
			if (stream && stream.readyState === EventSource.CLOSED) {
				loadContext().catch(fail);
			}
		});
	}

	function updateDownload() {
		download.href = base + '/api/download?' + query();
	}

	filters.addEventListener('submit', function (e) {
		e.preventDefault();
		search();
		follow();
	});
	filters.addEventListener('input', updateDownload);
	live.addEventListener('change', follow);

	updateDownload();
	loadContext().then(search).catch(fail);
})();
