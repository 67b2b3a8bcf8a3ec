@echo Sample App
