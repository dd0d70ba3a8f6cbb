INSERT INTO public.check_log (step) VALUES ('post')
