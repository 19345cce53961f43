// Stand-in for the jquery.alerts plugin (not the plugin itself, which no package registry serves): only what 009's
// JAlerts.OpenPopUpScript calls, done with the browser's own alert, confirm and prompt; callbacks get the answer.
(function ($) {
	$.alerts = { okButton: ' OK ', cancelButton: ' Cancel ' };
	function text(message, title) { return title ? title + '\n\n' + message : message; }
	window.jAlert = function (message, title, callback) { alert(text(message, title)); if (callback) callback(true); };
	window.jConfirm = function (message, title, callback) { var answer = confirm(text(message, title)); if (callback) callback(answer); };
	window.jPrompt = function (message, value, title, callback) { var answer = prompt(text(message, title), value); if (callback) callback(answer); };
})(jQuery);
